/*
 * Keeps a thread-safe set of cameras keyed by IP address and tracks whether discovery is running.
 * Upsert adds or replaces entries and raises CamerasChanged through the UI dispatcher only when
 * the stored value actually changes. The discovery flag is swapped atomically, and
 * DiscoveryStateChanged fires only on a transition.
 */
using System.Collections.Concurrent;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.WPF.Features.Onvif
{
    public sealed class OnvifCameraRegistry : IOnvifCameraRegistry
    {
        /// <summary>
        /// Keying by IP keeps one entry per address, so a camera reporting a new name at the same
        /// IP replaces the old entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, OnvifCamera> camerasByIp = new();
        private readonly IUiDispatcher dispatcher;
        /// <summary>
        /// Stored as an int (0 or 1) so that Interlocked and Volatile can operate on it.
        /// </summary>
        private int discoveryInProgress;
        public OnvifCameraRegistry(IUiDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public event EventHandler CamerasChanged;
        public event EventHandler DiscoveryStateChanged;
        /// <summary>
        /// Each read builds a new list sorted by name, which callers can enumerate while other
        /// threads write.
        /// </summary>
        public IReadOnlyList<OnvifCamera> Cameras =>
            camerasByIp.Values.OrderBy(camera => camera.Name).ToList();
        public bool IsDiscoveryInProgress =>
            Volatile.Read(ref discoveryInProgress) != 0;

        public void Clear()
        {
            // The change event fires even if the set was already empty.
            camerasByIp.Clear();
            RaiseChanged();
        }

        public void Upsert(OnvifCamera camera)
        {
            ArgumentNullException.ThrowIfNull(camera);

            // Retries when another thread changes the entry between the read and the write: TryAdd
            // fails if the key appeared meanwhile, and TryUpdate fails if the value is no longer
            // the one read.
            while (true)
            {
                if (!camerasByIp.TryGetValue(camera.IP, out OnvifCamera? existing))
                {
                    if (!camerasByIp.TryAdd(camera.IP, camera))
                    {
                        continue;
                    }
                }
                else if (existing == camera)
                {
                    // An identical record, with the same name and IP, is a no-op and raises no
                    // event.
                    return;
                }
                else if (!camerasByIp.TryUpdate(camera.IP, camera, existing))
                {
                    continue;
                }

                RaiseChanged();
                return;
            }
        }

        public void SetDiscoveryInProgress(bool isInProgress)
        {
            int value = isInProgress ? 1 : 0;

            // Exchange returns the previous value, so setting true twice raises the event only
            // once.
            if (Interlocked.Exchange(ref discoveryInProgress, value) != value)
            {
                dispatcher.Invoke(() =>
                {
                    DiscoveryStateChanged?.Invoke(this, EventArgs.Empty);
                });
            }
        }

        private void RaiseChanged()
        {
            dispatcher.Invoke(() =>
            {
                CamerasChanged?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
