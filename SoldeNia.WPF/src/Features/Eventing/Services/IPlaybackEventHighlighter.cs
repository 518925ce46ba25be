/*
 * Given the event list and a playback time that may be null, updates which event counts as active.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services;

public interface IPlaybackEventHighlighter
{
    void UpdatePlaybackActiveEvent(IEnumerable<EventRecord> events, DateTimeOffset? playbackTime);
}
