/*
 * Marks at most one event at a time as playing now. It flags the event nearest the playback time
 * within a window and clears the event it flagged before.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services;

public sealed class PlaybackEventHighlighter : IPlaybackEventHighlighter
{
    private static readonly TimeSpan LeadingTolerance = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan LaggingTolerance = TimeSpan.FromMilliseconds(2000);

    private EventRecord? playbackActiveEvent;

    public void UpdatePlaybackActiveEvent(IEnumerable<EventRecord> events, DateTimeOffset? playbackTime)
    {
        ArgumentNullException.ThrowIfNull(events);

        if (playbackActiveEvent is not null)
        {
            playbackActiveEvent.IsPlaybackActive = false;
            playbackActiveEvent = null;
        }

        if (playbackTime is null)
            return;

        EventRecord? closestEvent = null;
        TimeSpan closestDifference = TimeSpan.MaxValue;

        foreach (EventRecord eventRecord in events)
        {
            // The difference is event time minus playback time. An event up to 0.5 s after or 2 s
            // before the playback time qualifies, so at time t an event at t+0.3 s or t−1.5 s
            // counts but one at t+0.6 s does not.
            TimeSpan difference = eventRecord.Timestamp - playbackTime.Value;

            bool isLeadingMatch = difference >= TimeSpan.Zero && difference <= LeadingTolerance;
            bool isLaggingMatch = difference < TimeSpan.Zero && difference >= -LaggingTolerance;

            if (!isLeadingMatch && !isLaggingMatch)
                continue;

            TimeSpan absoluteDifference = difference.Duration();
            // On equal distance, the event met first is kept.
            if (absoluteDifference >= closestDifference)
                continue;

            closestDifference = absoluteDifference;
            closestEvent = eventRecord;
        }

        if (closestEvent is null)
            return;

        closestEvent.IsPlaybackActive = true;
        playbackActiveEvent = closestEvent;
    }
}
