/*
 * Stands in for the WPF dispatchers, which need a window thread: runs each action at once.
 */
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.Tests;

internal sealed class InlineDispatcher : IUiDispatcher, IDispatcher
{
    public void Invoke(Action action) => action();

    public T Invoke<T>(Func<T> func) => func();

    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    public Task<T> InvokeAsync<T>(Func<T> func) => Task.FromResult(func());
}
