/*
 * Player: a project's recordings load into one playlist per channel, play, pause, seek and stop
 * move the playback clock, the event nearest the playback time is highlighted, a taken image is
 * stored at the playback time, the video time source follows the clock, an event logged during
 * playback takes the recorded data of that time (the host's services as AddAppServices joins them),
 * and the project header overlay toggles and shows the notifiers' last values.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MPLATFORMLib;
using SoldeNia.ReviewStudio;
using SoldeNia.ReviewStudio.Features.Player;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.Tests;

public sealed class PlayerTests : IAsyncLifetime
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 2, 10, 0, 0, TimeSpan.Zero);
    private readonly PlayerCaptureState captureState = new();
    private readonly ProjectContext context = new(new ProjectStoresFactory());
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("player");
    private PlayerVM player = null!;

    public async Task InitializeAsync()
    {
        await context.InitializeAsync(folder);
        // Channel 1: 0-60 s and, after a 30 s gap, 90-150 s; channel 2: 10-70 s.
        await AddVideoAsync(1, "a.mp4", 0);
        await AddVideoAsync(1, "b.mp4", 90);
        await AddVideoAsync(2, "c.mp4", 10);
        player = new PlayerVM(context, captureState);
        await player.LoadAsync();
    }

    public async Task DisposeAsync()
    {
        await player.DisposeAsync();
        folder.Delete(true);
    }

    [Fact]
    public void VideosOnTwoChannelsLoadIntoTwoPlaylistsAndJoinedSegments()
    {
        Assert.Equal([1, 2], player.Playlists.Select(p => p.ChannelNumber));
        Assert.Equal(2, player.Playlists[0].Videos.Count);
        Assert.Same(player.Playlists[1], captureState.VideoInputs[2]);
        Assert.Equal([(T0, T0.AddSeconds(70)), (T0.AddSeconds(90), T0.AddSeconds(150))], player.Segments.Select(s => (s.StartTime, s.EndTime)));
        Assert.Equal(TimeSpan.FromSeconds(130), player.Duration);
        Assert.False(player.TryGetCurrentRecordedTime(out _));
    }

    [Fact]
    public async Task PlayPauseSeekAndStopMoveTheClock()
    {
        var clock = new VideoTimeSourceService(player);
        player.Seek(TimeSpan.FromSeconds(75));
        Assert.Equal(T0.AddSeconds(95), clock.Now()); // the gap is skipped
        Assert.Equal(PlayStates.Paused, player.PlayState);

        player.Play();
        await Task.Delay(300);
        Assert.True(player.Playlists[0].Videos[1].IsStarted);
        Assert.False(player.Playlists[0].Videos[0].IsStarted);
        player.Pause();
        var paused = clock.Now();
        Assert.InRange(paused, T0.AddSeconds(95.2), T0.AddSeconds(99));
        await Task.Delay(250);
        Assert.Equal(paused, clock.Now());

        player.Seek(TimeSpan.FromHours(1));
        Assert.Equal(T0.AddSeconds(150), clock.Now());

        player.Stop();
        Assert.Equal(PlayStates.Stopped, player.PlayState);
        Assert.Equal(TimeSpan.Zero, player.Position);
        Assert.False(player.TryGetCurrentRecordedTime(out _));
        Assert.InRange(clock.Now(), DateTimeOffset.Now.AddSeconds(-5), DateTimeOffset.Now);
        Assert.DoesNotContain(player.Playlists.SelectMany(p => p.Videos), v => v.IsStarted);
    }

    [Fact]
    public void TheEventNearestThePlaybackTimeIsHighlighted()
    {
        EventRecord before = new(T0.AddSeconds(20), "c", "before", Severity.Low, ""), after = new(T0.AddSeconds(21.4), "c", "after", Severity.Low, "");
        var highlighter = new PlaybackEventHighlighter();
        player.CurrentRecordedTimeChanged += (_, time) => highlighter.UpdatePlaybackActiveEvent([before, after], time);

        player.Seek(TimeSpan.FromSeconds(21));
        Assert.True(after.IsPlaybackActive);
        Assert.False(before.IsPlaybackActive);

        player.Stop();
        Assert.False(after.IsPlaybackActive);
    }

    [Fact]
    public async Task ATakenImageIsStoredWithThePlaybackTime()
    {
        var capture = new PlayerImageCaptureService(captureState, context, new VideoTimeSourceService(player));
        player.Seek(TimeSpan.FromSeconds(95));

        await capture.TakeImageAsync();

        var image = Assert.Single(await context.Media.GetImagesAsync());
        Assert.Equal((1, T0.AddSeconds(115)), (image.ChannelNumber, image.Created));
        var bytes = await File.ReadAllBytesAsync(Path.Combine(folder.FullName, image.Path));
        Assert.Equal("BM"u8.ToArray(), bytes[..2]);
        Assert.Equal(54 + MFileClass.FrameFormat.nWidth * 4 * MFileClass.FrameFormat.nHeight, bytes.Length);
    }

    [Fact]
    public async Task AnEventLoggedDuringPlaybackTakesTheRecordedDataAtThePlaybackTime()
    {
        using var host = Host.CreateDefaultBuilder().ConfigureServices(s => s.AddSoldeNiaWpf().AddAppServices()
            .AddSingleton<IUiDispatcher, InlineDispatcher>().AddSingleton<IDispatcher, InlineDispatcher>()).Build();
        var services = host.Services;
        await services.GetServices<IHostedService>().OfType<RecordedDataHostedService>().Single().StartAsync(default);
        var events = services.GetRequiredService<EventsService>();
        var project = services.GetRequiredService<IProjectContext>();
        await project.InitializeAsync(folder.CreateSubdirectory("reviewed"));
        MFileClass.Durations[Path.Combine(project.ProjectDirectory, "r.mp4")] = 60;
        await project.Media.AddVideoAsync(new VideoInfo { ChannelNumber = 1, Created = T0, Path = "r.mp4", SessionId = Guid.NewGuid() });
        await project.DataLogs.AddRangeAsync([new DataLog(T0.AddSeconds(20), "$HEHDT,20.0,T"), new DataLog(T0.AddSeconds(40.3), "$HEHDT,40.0,T")]);
        var player = services.GetRequiredService<PlayerVM>();
        await player.LoadAsync();

        player.Seek(TimeSpan.FromSeconds(40));
        player.Play();
        for (var i = 0; i < 50 && !events.GetDataForEventRecord().ContainsKey("Heading"); i++) await Task.Delay(100);
        player.Pause();
        var data = events.GetDataForEventRecord();
        await events.LogEventAsync(services.GetRequiredService<VideoTimeSourceService>().Now(), "Event", "Anomaly", Severity.Low, $"Heading,{data["Heading"]}");

        var logged = Assert.Single(await project.Events.GetAllAsync());
        Assert.Equal("Heading,40.0", logged.Data);
        Assert.InRange(logged.Timestamp, T0.AddSeconds(40), T0.AddSeconds(42));
    }

    [Fact]
    public void TheHeaderOverlayTogglesAndShowsTheNotifiersLastValues()
    {
        var details = new ProjectDetails();
        var overlay = new ProjectHeaderOverlayService([details]);
        Assert.Empty(overlay.Lines);

        details.Client = "Acme";
        overlay.ToggleProjectHeaderOverlayCommand.Execute(null);

        Assert.True(overlay.IsVisible);
        Assert.Equal(new OverlayNotification("${Client}", "Acme"), Assert.Single(overlay.Lines));
    }

    private async Task AddVideoAsync(int channel, string name, double startSeconds)
    {
        MFileClass.Durations[Path.Combine(folder.FullName, name)] = 60;
        await context.Media.AddVideoAsync(new VideoInfo { ChannelNumber = channel, Created = T0.AddSeconds(startSeconds), Path = name, SessionId = Guid.NewGuid() });
    }
}
