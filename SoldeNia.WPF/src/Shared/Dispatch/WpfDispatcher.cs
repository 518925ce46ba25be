/*
 * IDispatcher over a WPF Dispatcher: work runs inline on the dispatcher's own thread and is
 * marshalled there from any other thread.
 */
using System.Windows.Threading;

namespace SoldeNia.WPF.Shared.Dispatch;

public sealed class WpfDispatcher(Dispatcher dispatcher) : IDispatcher
{
    public void Invoke(Action action)
    {
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    public T Invoke<T>(Func<T> func) => dispatcher.CheckAccess() ? func() : dispatcher.Invoke(func);
}
