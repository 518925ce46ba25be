/*
 * Runs work on the thread that owns a given WPF Dispatcher, calling it directly when already on
 * that thread and marshalling it there otherwise. Failures caused by the dispatcher shutting down
 * are swallowed. During application exit, callers therefore get nothing, or a cancelled or
 * completed task, instead of an exception.
 */
using System.Threading;
using System.Windows.Threading;

namespace SoldeNia.WPF.Shared.Dispatch;

public sealed class WpfUiDispatcher : IUiDispatcher
{
    private Dispatcher dispatcher;
    public WpfUiDispatcher(Dispatcher dispatcher) => this.dispatcher = dispatcher;

    public void Invoke(Action action)
    {
        // On the owning thread the action runs inline, and any exception it throws reaches the
        // caller directly.
        if (dispatcher.CheckAccess())
            action();
        else
        {
            try
            {
                dispatcher.Invoke(action);
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */}
            catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */}
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        // A dispatcher that is shutting down yields an already cancelled task without running
        // func, so awaiting it throws TaskCanceledException.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return Task.FromCanceled<T>(new CancellationToken(true));
        // On the owning thread func runs immediately and its result is wrapped; an exception from
        // func propagates to the caller rather than faulting the task.
        if (dispatcher.CheckAccess())
            return Task.FromResult(func());
        else
        {
            try
            {
                return dispatcher.InvokeAsync(func).Task;
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.FromCanceled<T>(new CancellationToken(true));
            }
            catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.FromCanceled<T>(new CancellationToken(true));
            }
        }
    }

    public Task InvokeAsync(Action action)
    {
        // Unlike the generic overload, this one checks no shutdown state first, and a shutdown
        // failure ends as a completed task rather than a cancelled one.
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        else
        {
            try
            {
                return dispatcher.InvokeAsync(action).Task;
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.CompletedTask;
            }
            catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.CompletedTask;
            }
        }
    }
}
