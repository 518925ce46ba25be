/*
 * Opens live inputs on MPlatform: an RTSP stream (credentials in the URL, transport as an option)
 * on a file object, or a capture card's line and format on a live object. The cards, their lines
 * and formats are read from a live object once and kept in a CaptureDeviceConfigurationCache.
 */
using MPLATFORMLib;

namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks;

public sealed class MediaLooksVideoInputService : IMediaLooksVideoInputService
{
    private readonly CaptureDeviceConfigurationCache cache = new(cancellationToken => Task.Run(LoadConfigurations, cancellationToken));

    public IVideoInput Open(MediaLooksInputConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return configuration.Type == MediaLooksInputType.Rtsp ? OpenRtsp(configuration) : OpenCaptureDevice(configuration);
    }

    public IReadOnlyList<string> GetCaptureDevices() =>
        GetCaptureDeviceConfigurations().Select(device => device.Name).ToList();

    public IReadOnlyList<CaptureDeviceConfiguration> GetCaptureDeviceConfigurations() =>
        cache.GetAsync().GetAwaiter().GetResult();

    public Task<IReadOnlyList<CaptureDeviceConfiguration>> GetCaptureDeviceConfigurationsAsync(CancellationToken cancellationToken = default) =>
        cache.GetAsync(cancellationToken);

    public Task<IReadOnlyList<CaptureDeviceConfiguration>> RefreshCaptureDeviceConfigurationsAsync(CancellationToken cancellationToken = default) =>
        cache.RefreshAsync(cancellationToken);

    private static MediaLooksVideoInput OpenRtsp(MediaLooksInputConfiguration configuration)
    {
        if (!Uri.TryCreate(configuration.Source, UriKind.Absolute, out Uri? uri) || uri.Scheme != "rtsp")
        {
            throw new ArgumentException($"'{configuration.Source}' is not an RTSP address.", nameof(configuration));
        }

        var builder = new UriBuilder(uri);
        if (configuration.Username.Length > 0)
        {
            builder.UserName = Uri.EscapeDataString(configuration.Username);
            builder.Password = Uri.EscapeDataString(configuration.Password);
        }

        string options = configuration.Transport == RtspTransport.Default
            ? string.Empty
            : $"rtsp_transport={configuration.Transport.ToString().ToLowerInvariant()}";
        var file = new MFileClass();
        file.FileNameSet(builder.Uri.AbsoluteUri, options);
        file.FilePlayStart();
        return new MediaLooksVideoInput(configuration, file);
    }

    private static MediaLooksVideoInput OpenCaptureDevice(MediaLooksInputConfiguration configuration)
    {
        var live = new MLiveClass();
        try
        {
            live.DeviceSet("video", configuration.Source, string.Empty);
            if (configuration.LineInput.Length > 0) live.DeviceSet("video::line-in", configuration.LineInput, string.Empty);
            if (configuration.VideoFormat.Length > 0) live.DeviceSet("video::format", configuration.VideoFormat, string.Empty);
            live.ObjectStart(null);
            return new MediaLooksVideoInput(configuration, live);
        }
        catch
        {
            live.ObjectClose();
            throw;
        }
    }

    private static IReadOnlyList<CaptureDeviceConfiguration> LoadConfigurations()
    {
        var live = new MLiveClass();
        try
        {
            return Names(live, "video").Select(device =>
            {
                live.DeviceSet("video", device, string.Empty);
                return new CaptureDeviceConfiguration(device, Names(live, "video::line-in").Select(line =>
                {
                    live.DeviceSet("video::line-in", line, string.Empty);
                    return new CaptureLineConfiguration(line, Names(live, "video::format"));
                }).ToList());
            }).ToList();
        }
        finally
        {
            live.ObjectClose();
        }
    }

    private static List<string> Names(MLiveClass live, string type)
    {
        live.DeviceGetCount(0, type, out int count);
        var names = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            live.DeviceGetByIndex(0, type, i, out string name, out _, out _);
            names.Add(name);
        }

        return names;
    }
}
