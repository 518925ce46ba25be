/*
 * Tracks the recorded time at the playback position. Its change event may carry null, meaning
 * there is no current time.
 */
namespace SoldeNia.WPF.Features.Player;

public interface IVideoPlaybackClock
{
    event EventHandler<DateTimeOffset?> CurrentRecordedTimeChanged;

    void Clear();
    bool TryGetCurrentRecordedTime(out DateTimeOffset timestamp);
    void Update(DateTimeOffset timestamp);
}
