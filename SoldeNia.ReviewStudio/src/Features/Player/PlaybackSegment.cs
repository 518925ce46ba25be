/*
 * A time range from StartTime to EndTime with its videos, whose list starts empty and is never
 * replaced.
 */
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.ReviewStudio.Features.Player;

public class PlaybackSegment
{
    public List<VideoInfo> Videos { get; } = [];
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
