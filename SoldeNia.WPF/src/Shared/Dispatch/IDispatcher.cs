/*
 * Runs an action, or a function whose result it returns, through a dispatcher.
 */
namespace SoldeNia.WPF.Shared.Dispatch;

public interface IDispatcher
{
    void Invoke(Action action);
    T Invoke<T>(Func<T> func);
}
