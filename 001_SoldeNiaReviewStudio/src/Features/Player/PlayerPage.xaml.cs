/*
 * Player control that combines an events view model and a player view model with the events
 * service, the capture notifier and the available layout modes. Clicking the take-image button
 * goes straight to PlayCaptureAnimation. The captureRequestedAnimation and isDisposing fields hold
 * the control's own animation and teardown state.
 */
using SoldeNia.WPF.Features.Eventing.Controls;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.VideoStage;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Shared.Eventing.Abstractions;
using SoldeNia.WPF.Shared.Player;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SoldeNia.ReviewStudio.Features.Player;

public partial class PlayerPage : UserControl
{
    private readonly IEventCaptureNotifier eventCaptureNotifier;
    private readonly EventsService eventsService;
    public EventsVM EventsViewModel { get; }
    public PlayerVM PlayerViewModel { get; }
    private Storyboard? captureRequestedAnimation;
    private bool isDisposing;

    private void TakeImageButton_Click(object sender, RoutedEventArgs e) =>
        PlayCaptureAnimation();

    public IEnumerable<LayoutModes> LayoutModes { get; }
}
