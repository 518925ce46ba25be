/*
 * Implements ITimeSourceService on top of a video playback clock, its only dependency.
 */
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.ReviewStudio.Features.Player;

public class VideoTimeSourceService : ITimeSourceService
{
    private readonly IVideoPlaybackClock playbackClock;

    public VideoTimeSourceService(IVideoPlaybackClock playbackClock)
    {
        this.playbackClock = playbackClock;
    }

    /// <summary>The recorded time at the playback position; the PC's time when nothing is being played.</summary>
    public DateTimeOffset Now() => this.playbackClock.TryGetCurrentRecordedTime(out var timestamp) ? timestamp : DateTimeOffset.Now;
}
