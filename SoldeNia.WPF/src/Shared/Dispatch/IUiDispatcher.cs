/*
 * Runs work on the UI thread, either synchronously or as an awaitable task.
 */
namespace SoldeNia.WPF.Shared.Dispatch;

public interface IUiDispatcher
{
    void Invoke(Action action);
    Task InvokeAsync(Action action);
    Task<T> InvokeAsync<T>(Func<T> func);
}
