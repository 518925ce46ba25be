/*
 * Runs a camera discovery into the registry: discovery is in progress while the detector looks,
 * and each camera it finds is added or replaces the one at its IP. The host runs one at start.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using SoldeNia.WPF.Infrastructure.Communication;

namespace SoldeNia.WPF.Features.Onvif;

public sealed class OnvifCameraDiscovery(IZeroConfDetector detector, IOnvifCameraRegistry registry) : BackgroundService
{
    // A machine without a network to ask finds no camera; that must not stop the program.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await DiscoverAsync().ConfigureAwait(false);
        }
        catch (SocketException)
        {
        }
    }

    public async Task DiscoverAsync()
    {
        registry.SetDiscoveryInProgress(true);
        try
        {
            foreach (CameraInfo camera in await detector.GetCamerasAsync().ConfigureAwait(false))
            {
                registry.Upsert(new OnvifCamera(camera.Name, camera.IP));
            }
        }
        finally
        {
            registry.SetDiscoveryInProgress(false);
        }
    }
}
