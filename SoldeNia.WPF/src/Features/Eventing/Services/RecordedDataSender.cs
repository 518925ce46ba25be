/*
 * Replays recorded data as if it were received live. On each change of the playback clock's
 * recorded time, it looks up the data logged within one second of that time and raises
 * DataReceived with it. Sending is not supported.
 */
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.Eventing.Services;

public class RecordedDataSender : ISenderReceiver<CommunicationData>
{
    private readonly IProjectContext projectContext;

    private readonly IVideoPlaybackClock playbackClock;

    public RecordedDataSender(IProjectContext projectContext, IVideoPlaybackClock playbackClock)
    {
        this.projectContext = projectContext;
        this.playbackClock = playbackClock;

        playbackClock.CurrentRecordedTimeChanged += this.PlaybackClock_CurrentRecordedTimeChanged;
    }

    public event EventHandler<string>? DataReceived;

    public void Dispose()
    {
        // Removes the handler added in the constructor, so the clock stops calling this instance.
        this.playbackClock?.CurrentRecordedTimeChanged -= this.PlaybackClock_CurrentRecordedTimeChanged;
    }

    public Task SendAsync(CommunicationData data)
    {
        throw new NotSupportedException();
    }

    private async void PlaybackClock_CurrentRecordedTimeChanged(object? sender, DateTimeOffset? e)
    {
        // A cleared (null) time raises nothing, and neither does a time with no logged data.
        if (!e.HasValue)
            return;

        string? dataLog = await projectContext.DataLogs.GetDataAtTimeAsync(e.Value, TimeSpan.FromSeconds(1));

        if (dataLog is not null)
            DataReceived?.Invoke(this, dataLog);
    }
}
