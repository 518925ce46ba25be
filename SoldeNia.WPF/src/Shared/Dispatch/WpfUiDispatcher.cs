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
    private Dispatcher rc;
    public WpfUiDispatcher(Dispatcher dispatcher) => rc = dispatcher;

    public void Invoke(Action action)
    {
        // On the owning thread the action runs inline, and any exception it throws reaches the
        // caller directly.
        if (rc.CheckAccess())
            action();
        else
        {
            try
            {
                rc.Invoke(action);
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */}
            catch (InvalidOperationException) when (rc.HasShutdownStarted || rc.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */}
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        // A dispatcher that is shutting down yields an already cancelled task without running
        // func, so awaiting it throws TaskCanceledException.
        if (rc.HasShutdownStarted || rc.HasShutdownFinished)
            return Task.FromCanceled<T>(new CancellationToken(true));
        // On the owning thread func runs immediately and its result is wrapped; an exception from
        // func propagates to the caller rather than faulting the task.
        if (rc.CheckAccess())
            return Task.FromResult(func());
        else
        {
            try
            {
                return rc.InvokeAsync(func).Task;
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.FromCanceled<T>(new CancellationToken(true));
            }
            catch (InvalidOperationException) when (rc.HasShutdownStarted || rc.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.FromCanceled<T>(new CancellationToken(true));
            }
        }
    }

    public Task InvokeAsync(Action action)
    {
        // Unlike the generic overload, this one checks no shutdown state first, and a shutdown
        // failure ends as a completed task rather than a cancelled one.
        if (rc.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        else
        {
            try
            {
                return rc.InvokeAsync(action).Task;
            }
            catch (TaskCanceledException)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.CompletedTask;
            }
            catch (InvalidOperationException) when (rc.HasShutdownStarted || rc.HasShutdownFinished)
            {/* The dispatcher was shut down before the operation could complete. This is expected during app exit, so we can ignore it. */
                return Task.CompletedTask;
            }
        }
    }
}
