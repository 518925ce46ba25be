/*
 * An observable that keeps the latest value it published: a new observer gets that value at once,
 * then every later one. ValueOrInitial waits for the first value an observable gives.
 */
namespace SoldeNia.WPF.Shared.Notifications
{
    public sealed class LatestValueObservable<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = [];
        private bool hasValue;
        private T value = default!;

        public void Publish(T newValue)
        {
            IObserver<T>[] current;
            lock (observers)
            {
                (value, hasValue) = (newValue, true);
                current = [.. observers];
            }

            foreach (var observer in current)
                observer.OnNext(newValue);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            bool replay;
            T latest;
            lock (observers)
            {
                observers.Add(observer);
                (replay, latest) = (hasValue, value);
            }

            if (replay)
                observer.OnNext(latest);
            return new Subscription(() => { lock (observers) observers.Remove(observer); });
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}

namespace Microsoft
{
    public static class ObservableExtensions
    {
        /// <summary>Completes with the value the observable holds, or with the first it publishes.</summary>
        public static Task<T> ValueOrInitial<T>(this IObservable<T> source)
        {
            var first = new FirstValueObserver<T>();
            first.Subscription = source.Subscribe(first);
            return first.Value.Task;
        }

        private sealed class FirstValueObserver<T> : IObserver<T>
        {
            public TaskCompletionSource<T> Value { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public IDisposable? Subscription { get; set; }

            public void OnNext(T value)
            {
                Value.TrySetResult(value);
                Subscription?.Dispose();
            }

            public void OnError(Exception error) => Value.TrySetException(error);

            public void OnCompleted() => Value.TrySetCanceled();
        }
    }
}
