/*
 * Player control that combines an events view model and a player view model with the events
 * service, the capture notifier and the available layout modes. Clicking the take-image button
 * goes straight to PlayCaptureAnimation. The captureRequestedAnimation and isDisposing fields hold
 * the control's own animation and teardown state.
 */
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.Eventing.Controls;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.Eventing.Views;
using SoldeNia.WPF.Features.ReportGeneration;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Features.VideoStage;
using SoldeNia.WPF.Infrastructure.Overlays;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SoldeNia.ReviewStudio.Features.Player;

public partial class PlayerPage : UserControl, IAsyncDisposable
{
    private readonly IEventCaptureNotifier eventCaptureNotifier;
    private readonly EventsService eventsService;
    public EventsVM EventsViewModel { get; }
    public PlayerVM PlayerViewModel { get; }
    private Storyboard? captureRequestedAnimation;
    private bool isDisposing;
    private readonly IVideoInputFactory videoInputFactory;

    public PlayerPage(EventsVM eventsViewModel, PlayerVM playerViewModel, EventsService eventsService,
                      IEventCaptureNotifier eventCaptureNotifier, ProjectHeaderOverlayService projectHeaderOverlay,
                      IVideoInputFactory videoInputFactory, ReportsVM reportsViewModel, ProjectPlanVM projectPlanViewModel)
    {
        this.ReportsViewModel = reportsViewModel;
        this.ProjectPlanViewModel = projectPlanViewModel;
        this.OpenReportOptionsCommand = new RelayCommand(() => new Window
        {
            Title = "Report", Owner = Window.GetWindow(this), Width = 900, Height = 700,
            Content = new Export.ReportOptionsControl { DataContext = reportsViewModel }
        }.Show());
        this.OpenFiltersCommand = new RelayCommand(() => new Window
        {
            Title = "Filters", Owner = Window.GetWindow(this), SizeToContent = SizeToContent.WidthAndHeight,
            Content = new EventsFiltersControl { DataContext = eventsViewModel }
        }.Show());
        this.videoInputFactory = videoInputFactory;
        this.EventsViewModel = eventsViewModel;
        this.PlayerViewModel = playerViewModel;
        this.eventsService = eventsService;
        this.eventCaptureNotifier = eventCaptureNotifier;
        this.ProjectHeaderOverlay = projectHeaderOverlay;
        this.LayoutModes = Enum.GetValues<LayoutModes>();

        InitializeComponent();
        DataContext = this;
        Loaded += PlayerPage_Loaded;
        Unloaded += PlayerPage_Unloaded;
    }

    public ProjectHeaderOverlayService ProjectHeaderOverlay { get; }

    /// <summary>The report options of the events log, opened in a window of their own.</summary>
    public ReportsVM ReportsViewModel { get; }

    public ICommand OpenReportOptionsCommand { get; }

    /// <summary>The events log's filters, for the same events view model, in a window of their own.</summary>
    public ICommand OpenFiltersCommand { get; }

    public ProjectPlanVM ProjectPlanViewModel { get; }

    /// <summary>The stage's tiles: one per playlist channel, and those drawn on the stage.</summary>
    public ObservableCollection<VideoWindow> Tiles { get; } = [];

    /// <summary>Stops playback and the capture flash and lets go of the tiles (the view models are shared); runs once per load.</summary>
    public ValueTask DisposeAsync()
    {
        if (isDisposing) return ValueTask.CompletedTask;
        isDisposing = true;
        captureRequestedAnimation?.Stop(this);
        PlayerViewModel.Stop();
        Tiles.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>Flashes the stage and asks for an image of every channel at the playback time.</summary>
    private void PlayCaptureAnimation()
    {
        captureRequestedAnimation ??= (Storyboard)Resources["CaptureRequestedStoryboard"];
        captureRequestedAnimation.Begin(this, true);
        eventCaptureNotifier.RequestCapture();
    }

    private async void PlayerPage_Loaded(object sender, RoutedEventArgs e)
    {
        isDisposing = false;
        await PlayerViewModel.LoadAsync();
        Tiles.Clear();
        foreach (var playlist in PlayerViewModel.Playlists)
        {
            Tiles.Add(new VideoWindow { Title = playlist.ToString(), SelectedInput = playlist, VideoInputFactory = videoInputFactory });
        }
    }

    private async void PlayerPage_Unloaded(object sender, RoutedEventArgs e) => await DisposeAsync();

    private void Stage_CreateTileRequested(object? sender, StageControl.CreateTileEventArgs e) =>
        Tiles.Add(new VideoWindow { CellX = e.CellX, CellY = e.CellY, CellsWide = e.CellsWide, CellsHigh = e.CellsHigh, Title = $"Tile {Tiles.Count + 1}", VideoInputFactory = videoInputFactory });

    private void TakeImageButton_Click(object sender, RoutedEventArgs e) =>
        PlayCaptureAnimation();

    public IEnumerable<LayoutModes> LayoutModes { get; }
}
