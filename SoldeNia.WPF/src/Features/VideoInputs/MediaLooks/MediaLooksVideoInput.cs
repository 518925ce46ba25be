/*
 * A live input opened on MPlatform: an RTSP stream on a file object or a capture card on a live
 * object. Its mixer source URI is what the object was opened on; disposing closes the object.
 */
using MPLATFORMLib;

namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks;

public sealed class MediaLooksVideoInput : IVideoInput, IMediaLooksMixerSource
{
    private MFileClass? file;
    private MLiveClass? live;

    internal MediaLooksVideoInput(MediaLooksInputConfiguration configuration, MFileClass file)
    {
        Configuration = configuration;
        this.file = file;
        file.FileNameGet(out string name);
        MixerSourceUri = name;
    }

    internal MediaLooksVideoInput(MediaLooksInputConfiguration configuration, MLiveClass live)
    {
        Configuration = configuration;
        this.live = live;
        live.DeviceGet("video", out string device, out _);
        live.DeviceGet("video::line-in", out string line, out _);
        live.DeviceGet("video::format", out string format, out _);
        MixerSourceUri = string.Join("/", new[] { device, line, format }.Where(part => part.Length > 0));
    }

    public MediaLooksInputConfiguration Configuration { get; }

    public string MixerSourceUri { get; }

    /// <summary>The stream or card, without credentials.</summary>
    public override string ToString() => Configuration.Source;

    public ValueTask DisposeAsync()
    {
        file?.FilePlayStop(0);
        file?.ObjectClose();
        live?.ObjectClose();
        file = null;
        live = null;
        return ValueTask.CompletedTask;
    }
}
