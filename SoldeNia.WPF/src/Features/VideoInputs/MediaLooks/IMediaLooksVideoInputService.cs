/*
 * Opens a video input from a configuration and lists capture devices, either as names or as full
 * configurations. Configurations can be read synchronously or asynchronously, and a separate
 * Refresh method also returns the configuration list.
 */
namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks;

public interface IMediaLooksVideoInputService
{
    IVideoInput Open(MediaLooksInputConfiguration configuration);

    IReadOnlyList<string> GetCaptureDevices();

    IReadOnlyList<CaptureDeviceConfiguration> GetCaptureDeviceConfigurations();
    Task<IReadOnlyList<CaptureDeviceConfiguration>> GetCaptureDeviceConfigurationsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CaptureDeviceConfiguration>> RefreshCaptureDeviceConfigurationsAsync(CancellationToken cancellationToken = default);
}
