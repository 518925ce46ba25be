/*
 * Video input for a file, where Play simply calls Start and Duration can be set only inside the
 * class.
 */
using MPLATFORMLib;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.ReviewStudio.Features.Player;

public class FileVideo : VideoInput
{
    private MFileClass? fileClass;

    /// <summary>Opens the recording at path; its length, when the file gives one, becomes the recording's duration.</summary>
    public FileVideo(VideoInfo info, string path)
    {
        Info = info;
        fileClass = new MFileClass();
        fileClass.FileNameSet(path, string.Empty);
        fileClass.FileInOutGet(out _, out _, out double seconds);
        Duration = TimeSpan.FromSeconds(seconds);
        if (Duration > TimeSpan.Zero) info.Duration = Duration;
    }

    public VideoInfo Info { get; }

    public void Play()
    {
        Start(); 
    }

    public TimeSpan Duration { get; private set; }

    /// <summary>The frame at an offset into the file.</summary>
    public MFrame GetFrame(TimeSpan offset)
    {
        ObjectDisposedException.ThrowIf(fileClass is null, this);
        fileClass.FileFrameGet(offset.TotalSeconds, 0, out MFrame frame);
        return frame;
    }

    /// <summary>Moves the file to an offset into it.</summary>
    public void SetPosition(TimeSpan offset) => fileClass?.FilePosSet(offset.TotalSeconds, 0);

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        fileClass?.ObjectClose();
        fileClass = null;
    }

    protected override void OnStart() => fileClass?.FilePlayStart();

    protected override void OnStop() => fileClass?.FilePlayStop(0);
}
