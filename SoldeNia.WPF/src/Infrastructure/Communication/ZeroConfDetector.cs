/*
 * Finds cameras by multicast DNS: asks for RTSP service instances and, for a while, gathers each
 * answer that carries an IPv4 address (one camera per IP).
 */
using System.Collections.Concurrent;
using Makaretu.Dns;

namespace SoldeNia.WPF.Infrastructure.Communication;

public sealed class ZeroConfDetector : IZeroConfDetector
{
    public const string ServiceType = "_rtsp._tcp";

    private readonly TimeSpan listenTime;

    public ZeroConfDetector() : this(TimeSpan.FromSeconds(3))
    {
    }

    public ZeroConfDetector(TimeSpan listenTime) => this.listenTime = listenTime;

    public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
    {
        var found = new ConcurrentDictionary<string, CameraInfo>();
        using var mdns = new MulticastService();
        using var discovery = new ServiceDiscovery(mdns);
        discovery.ServiceInstanceDiscovered += (_, e) =>
        {
            if (CameraOf(e) is { } camera)
            {
                found[camera.IP] = camera;
            }
        };
        mdns.Start();
        discovery.QueryServiceInstances(ServiceType);
        await Task.Delay(listenTime).ConfigureAwait(false);
        mdns.Stop();
        return found.Values.ToList();
    }

    /// <summary>The camera an answer announces, at its IPv4 address; null when the answer carries none.</summary>
    public static CameraInfo? CameraOf(ServiceInstanceDiscoveryEventArgs e)
    {
        var address = e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<ARecord>().FirstOrDefault();
        return address is null ? null : new CameraInfo(e.ServiceInstanceName.Labels[0], address.Address.ToString());
    }
}
