/*
 * Caches the list of capture device configurations returned by a supplied loader. GetAsync returns
 * the cached list when there is one and otherwise loads it; RefreshAsync always reloads and
 * replaces it. Loads run one at a time under a semaphore, so callers that ask at the same moment
 * share one load instead of each running the loader.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks
{
    public sealed record CaptureDeviceConfiguration(
        string Name,
        IReadOnlyList<CaptureLineConfiguration> Inputs);

    internal sealed class CaptureDeviceConfigurationCache
    {
        private readonly Func<CancellationToken, Task<IReadOnlyList<CaptureDeviceConfiguration>>> loader;

        /// <summary>
        /// Allows one load at a time; other callers wait here until the current load finishes.
        /// </summary>
        private readonly SemaphoreSlim loadingLock = new(1, 1);

        private IReadOnlyList<CaptureDeviceConfiguration> configurations;

        public CaptureDeviceConfigurationCache(
            Func<CancellationToken, Task<IReadOnlyList<CaptureDeviceConfiguration>>> loader)
        {
            this.loader = loader ?? throw new ArgumentNullException(nameof(loader));
        }

        public Task<IReadOnlyList<CaptureDeviceConfiguration>> GetAsync(
            CancellationToken cancellationToken = default)
        {
            // Lock-free fast path. Volatile.Read pairs with the Volatile.Write in LoadAsync, so a
            // list stored by another thread is seen here.
            IReadOnlyList<CaptureDeviceConfiguration> current = Volatile.Read(ref configurations);

            return current != null
                ? Task.FromResult(current)
                : LoadAsync(refresh: false, cancellationToken);
        }

        public Task<IReadOnlyList<CaptureDeviceConfiguration>> RefreshAsync(
            CancellationToken cancellationToken = default)
        {
            return LoadAsync(refresh: true, cancellationToken);
        }

        private async Task<IReadOnlyList<CaptureDeviceConfiguration>> LoadAsync(
            bool refresh,
            CancellationToken cancellationToken)
        {
            await loadingLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // Checked again after the wait: a caller that queued behind a first load gets that
                // load's result. A refresh skips this check and always reloads.
                IReadOnlyList<CaptureDeviceConfiguration> current = Volatile.Read(ref configurations);

                if (!refresh && current != null)
                {
                    return current;
                }

                IReadOnlyList<CaptureDeviceConfiguration> loaded =
                    await loader(cancellationToken).ConfigureAwait(false);

                // Stored only after the loader succeeds. If the loader throws, the previous list
                // stays and the finally still releases the lock. A null result leaves the cache
                // empty, so the next GetAsync loads again.
                Volatile.Write(ref configurations, loaded);

                return loaded;
            }
            finally
            {
                loadingLock.Release();
            }
        }
    }
}
