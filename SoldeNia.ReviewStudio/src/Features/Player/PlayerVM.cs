/*
 * Plays the active project's recordings: loads them from the project's media into one playlist per
 * channel, joins their recording times into playback segments (gaps between them are skipped), and
 * is the playback clock: the recorded time at the playback position, which events, data and images
 * follow.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.ReviewStudio.Features.Player;

public partial class PlayerVM : ObservableObject, IVideoPlaybackClock, IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(200);
    private readonly IPlayerCaptureState captureState;
    private readonly object gate = new();
    private readonly Stopwatch playWatch = new();
    private readonly IProjectContext projectContext;
    private readonly Timer ticker;
    private DateTimeOffset? currentRecordedTime;
    private TimeSpan startPosition;

    [ObservableProperty]
    private TimeSpan duration;

    [ObservableProperty]
    private PlayStates playState;

    public PlayerVM(IProjectContext projectContext, IPlayerCaptureState captureState)
    {
        this.projectContext = projectContext;
        this.captureState = captureState;
        this.ticker = new Timer(_ => this.Tick());
    }

    public event EventHandler<DateTimeOffset?>? CurrentRecordedTimeChanged;

    public ObservableCollection<SoldeNiaPlaylist> Playlists { get; } = [];

    public List<PlaybackSegment> Segments { get; } = [];

    /// <summary>Playback position on the joined segments, from zero to Duration.</summary>
    public TimeSpan Position
    {
        get
        {
            lock (this.gate)
            {
                var position = this.startPosition + this.playWatch.Elapsed;
                return position < this.Duration ? position : this.Duration;
            }
        }
    }

    public double PositionSeconds
    {
        get => this.Position.TotalSeconds;
        set => this.Seek(TimeSpan.FromSeconds(value));
    }

    /// <summary>Loads the project's recordings, one playlist per channel, and stops at the start.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        this.Stop();
        await this.UnloadAsync();
        var videos = await this.projectContext.Media.GetVideosAsync(cancellationToken);

        foreach (var channel in videos.GroupBy(v => v.ChannelNumber).OrderBy(g => g.Key))
        {
            var playlist = new SoldeNiaPlaylist(channel.Key, channel.Select(v => new FileVideo(v, Path.Combine(this.projectContext.ProjectDirectory, v.Path))));
            this.Playlists.Add(playlist);
            this.captureState.AddOrUpdate(channel.Key, playlist);
        }

        foreach (var video in videos.Where(v => v.Duration > TimeSpan.Zero).OrderBy(v => v.Created))
        {
            var segment = this.Segments.LastOrDefault();
            if (segment is null || video.Created > segment.EndTime)
            {
                this.Segments.Add(segment = new PlaybackSegment { StartTime = video.Created, EndTime = video.Ended });
            }
            else if (video.Ended > segment.EndTime)
            {
                segment.EndTime = video.Ended;
            }

            segment.Videos.Add(video);
        }

        this.Duration = TimeSpan.FromTicks(this.Segments.Sum(s => (s.EndTime - s.StartTime).Ticks));
        this.OnPropertyChanged(nameof(this.Position));
        this.OnPropertyChanged(nameof(this.PositionSeconds));
    }

    [RelayCommand]
    public void Play()
    {
        lock (this.gate)
        {
            if (this.PlayState == PlayStates.Playing || this.Segments.Count == 0) return;
            if (this.startPosition >= this.Duration) this.startPosition = TimeSpan.Zero;
            this.playWatch.Restart();
            this.PlayState = PlayStates.Playing;
            this.ticker.Change(TimeSpan.Zero, TickInterval);
        }
    }

    [RelayCommand]
    public void Pause()
    {
        lock (this.gate)
        {
            if (this.PlayState != PlayStates.Playing) return;
            this.Hold(this.Position, PlayStates.Paused);
        }

        this.Publish(this.Position);
    }

    [RelayCommand]
    public void Stop()
    {
        lock (this.gate)
        {
            this.Hold(TimeSpan.Zero, PlayStates.Stopped);
        }

        foreach (var playlist in this.Playlists) playlist.PlayAt(null);
        this.Clear();
        this.OnPropertyChanged(nameof(this.Position));
        this.OnPropertyChanged(nameof(this.PositionSeconds));
    }

    /// <summary>Moves the playback position (kept within 0..Duration); playing goes on from there.</summary>
    public void Seek(TimeSpan position)
    {
        lock (this.gate)
        {
            this.startPosition = position < TimeSpan.Zero ? TimeSpan.Zero : position < this.Duration ? position : this.Duration;
            if (this.playWatch.IsRunning) this.playWatch.Restart(); else this.playWatch.Reset();
            if (this.PlayState == PlayStates.Stopped) this.PlayState = PlayStates.Paused;
        }

        this.Publish(this.Position, jumped: true);
    }

    /// <summary>The recorded time at a playback position, or null when there is nothing to play.</summary>
    public DateTimeOffset? RecordedTimeAt(TimeSpan position)
    {
        foreach (var segment in this.Segments)
        {
            var length = segment.EndTime - segment.StartTime;
            if (position <= length) return segment.StartTime + position;
            position -= length;
        }

        return null;
    }

    public void Clear()
    {
        lock (this.gate)
        {
            this.currentRecordedTime = null;
        }

        this.CurrentRecordedTimeChanged?.Invoke(this, null);
    }

    public bool TryGetCurrentRecordedTime(out DateTimeOffset timestamp)
    {
        lock (this.gate)
        {
            timestamp = this.currentRecordedTime ?? default;
            return this.currentRecordedTime.HasValue;
        }
    }

    public void Update(DateTimeOffset timestamp)
    {
        lock (this.gate)
        {
            this.currentRecordedTime = timestamp;
        }

        this.CurrentRecordedTimeChanged?.Invoke(this, timestamp);
    }

    public async ValueTask DisposeAsync()
    {
        this.Stop();
        await this.ticker.DisposeAsync();
        await this.UnloadAsync();
    }

    private void Hold(TimeSpan position, PlayStates state)
    {
        this.startPosition = position;
        this.playWatch.Reset();
        this.PlayState = state;
        this.ticker.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void Publish(TimeSpan position, bool jumped = false)
    {
        var time = this.RecordedTimeAt(position);
        foreach (var playlist in this.Playlists) playlist.PlayAt(this.PlayState == PlayStates.Playing ? time : null, jumped);
        if (time.HasValue) this.Update(time.Value); else this.Clear();
        this.OnPropertyChanged(nameof(this.Position));
        this.OnPropertyChanged(nameof(this.PositionSeconds));
    }

    private void Tick()
    {
        if (this.PlayState != PlayStates.Playing) return;
        if (this.Position >= this.Duration)
        {
            this.Pause();
            return;
        }

        this.Publish(this.Position);
    }

    private async Task UnloadAsync()
    {
        this.captureState.Clear();
        foreach (var playlist in this.Playlists) await playlist.DisposeAsync();
        this.Playlists.Clear();
        this.Segments.Clear();
        this.Duration = TimeSpan.Zero;
    }
}
