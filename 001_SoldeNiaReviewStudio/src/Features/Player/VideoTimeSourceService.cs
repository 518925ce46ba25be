/*
 * Implements ITimeSourceService on top of a video playback clock, its only dependency.
 */
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.ReviewStudio.Features.Player;

public class VideoTimeSourceService : ITimeSourceService
{
    private readonly IVideoPlaybackClock playbackClock;
}
