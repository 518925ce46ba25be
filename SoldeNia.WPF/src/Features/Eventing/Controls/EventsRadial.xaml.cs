/*
 * Shows an aperture-style radial whose blades come from ItemsSource, plus a list that slides down
 * with the clicked blade's children. Setting IsShown to true fades the radial in and starts a
 * timer with random intervals that keeps replaying a focus-adjust animation. Setting it to false
 * stops the timer, plays Snap if an event was just clicked or FadeOut otherwise, slides the list
 * up, and clears the selection a second later. A blade click sets SelectedBlade, raises
 * BladeClicked and fills ListSource. A list item click raises EventClicked with the event name and
 * the blade. ItemsSource changes, and changes inside the collection, rebuild the blade count,
 * icons and names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Shared.Extensions;

namespace SoldeNia.WPF.Features.Eventing.Controls;

/// <summary>
/// Interaction logic for EventsRadial.xaml
/// </summary>
public partial class EventsRadial : UserControl , INotifyPropertyChanged
{
    /// <summary>
    /// A System.Timers timer ticks off the UI thread, so its handler marshals each storyboard call
    /// through Dispatcher.Invoke.
    /// </summary>
    private readonly System.Timers.Timer tweakTimer = new() { AutoReset = true };
    public event RoutedEventHandler BladeClicked
    {
        add => AddHandler(BladeClickedEvent, value);
        remove => RemoveHandler(BladeClickedEvent, value);
    }
    public event RoutedEventHandler EventClicked
    {
        add => AddHandler(EventClickedEvent, value);
        remove => RemoveHandler(EventClickedEvent, value);
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Set by RaiseEventClicked. HideRadial reads it to choose Snap over FadeOut and then resets
    /// it, so the next plain hide fades.
    /// </summary>
    private bool eventClicked;
    #region Dependency properties
    /// <summary>
    /// Both events bubble. BladeClicked carries the blade name as its Source, and EventClicked
    /// carries a Tuple of event name and blade.
    /// </summary>
    public static readonly RoutedEvent BladeClickedEvent = EventManager.RegisterRoutedEvent("BladeClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EventsRadial));
    public static readonly RoutedEvent EventClickedEvent = EventManager.RegisterRoutedEvent("EventClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EventsRadial));
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.DodgerBlue));
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.White));
    public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.DeepSkyBlue));
    public static readonly DependencyProperty HoverStrokeProperty = DependencyProperty.Register("HoverStroke", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.White));
    /// <summary>
    /// Hide timeline: HideList waits 300 ms and then starts SlideUp, SelectedBlade is cleared at
    /// 1000 ms, and HideList clears ListSource at 1300 ms.
    /// </summary>
    public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register("IsShown", typeof(bool), typeof(EventsRadial), new PropertyMetadata(false, async (d, e) =>
    {
        if (d is not EventsRadial radial) { return; }

        if ((bool)e.NewValue)
        {
            radial.ShowRadial();
            return;
        }
        radial.HideRadial();
        radial.HideList();
        await Task.Delay(1000);
        radial.SelectedBlade = string.Empty;
    }));
    /// <summary>
    /// A dependency property default is one object shared by every instance that does not set
    /// ItemsSource.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<ApertureTreeViewItem>), typeof(EventsRadial), new PropertyMetadata(new ObservableCollection<ApertureTreeViewItem>(), OnItemsChanged));
    public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.DarkBlue));
    public static readonly DependencyProperty SelectedFillProperty = DependencyProperty.Register("SelectedFill", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.DarkBlue));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(EventsRadial), new PropertyMetadata(Brushes.White));
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(EventsRadial), new PropertyMetadata(1.0));
    #endregion
    /// <summary>
    /// Holds the child values of the selected blade. It is changed in place rather than replaced,
    /// so bindings follow its collection notifications.
    /// </summary>
    public ObservableCollection<string> ListSource { get; set; } = new ObservableCollection<string>();
    private string? selectedBlade;

    public EventsRadial()
    {
        InitializeComponent();
        // Each tick plays a cloned AdjustFocus with random targets in [48, 56), then picks the
        // next interval in 2000–8000 ms.
        tweakTimer.Elapsed += async (_, _) =>
        {
            Dispatcher.Invoke(()=>
            {
                // Cloning gives a copy whose To values and target can be set for this tick without
                // changing the resource.
                Storyboard sb = ((Storyboard)ApertureRadial.FindResource("AdjustFocus")).Clone();
                foreach (var timeline in sb.Children)
                {
                    ((DoubleAnimation)timeline).To = (Random.Shared.NextDouble() * 8.0) + 48.0;
                    Storyboard.SetTarget(timeline, ApertureRadial);
                }
                sb.Begin();
            });
            const double minInterval = 2000;
            const double maxInterval = 8000;
            var newInterval = minInterval + (Random.Shared.NextDouble() * (maxInterval - minInterval));
            // Stopping and restarting makes the new interval count from now.
            tweakTimer.Stop();
            tweakTimer.Interval = newInterval;
            tweakTimer.Start();

            // The second animation starts 250 ms later and lasts newInterval−500. With 5000 ms it
            // runs from 250 to 4750 ms, ending 250 ms before the next tick.
            await Task.Delay(250);
            Dispatcher.Invoke(()=>
            {
                Storyboard sb2 = ((Storyboard)ApertureRadial.FindResource("AdjustFocus")).Clone();
                foreach (var timeline in sb2.Children)
                {
                    ((DoubleAnimation)timeline).To = (Random.Shared.NextDouble() * 8.0) + 48.0;
                    ((DoubleAnimation)timeline).Duration = TimeSpan.FromMilliseconds(newInterval-500);
                    Storyboard.SetTarget(timeline, ApertureRadial);
                }
                sb2.Begin();
            });
        };
    }
    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }
    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }
    public Brush HoverFill
    {
        get => (Brush)GetValue(HoverFillProperty);
        set => SetValue(HoverFillProperty, value);
    }
    public Brush HoverStroke
    {
        get => (Brush)GetValue(HoverStrokeProperty);
        set => SetValue(HoverStrokeProperty, value);
    }
    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        set => SetValue(IsShownProperty, value);
    }
    public ObservableCollection<ApertureTreeViewItem> ItemsSource
    {
        get => (ObservableCollection<ApertureTreeViewItem>)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
    /// <summary>
    /// A plain property rather than a dependency property: it raises PropertyChanged only when the
    /// value really changes, and a stored null reads as empty.
    /// </summary>
    public string SelectedBlade
    {
        get => selectedBlade ?? string.Empty;
        set
        {
            if (selectedBlade == value) { return; }

            selectedBlade = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBlade)));
        }
    }
    public Brush SelectedColor
    {
        get => (Brush)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }
    public Brush SelectedFill
    {
        get => (Brush)GetValue(SelectedFillProperty);
        set => SetValue(SelectedFillProperty, value);
    }
    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }
    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
    public async void HideList()
    {
        // The 1 s wait before clearing lets SlideUp play over the old items rather than an empty
        // list.
        var sb = (Storyboard)FindResource("SlideUp");
        await Task.Delay(300);
        sb.Begin();
        await Task.Delay(1000);
        ListSource.Clear();
    }
    public void HideRadial()
    {
        // Stopping the timer first means no focus animation starts while the radial hides.
        tweakTimer.Stop();
        var sb = eventClicked ? (Storyboard)ApertureRadial.FindResource("Snap") : (Storyboard)ApertureRadial.FindResource("FadeOut");
        eventClicked = false;
        foreach (var timeline in sb.Children)
        {
            Storyboard.SetTarget(timeline, ApertureRadial);
        }
        sb.Begin();
    }
    public void ShowList()
    {
        var sb = (Storyboard)FindResource("SlideDown");
        sb.Begin();
    }
    public void ShowRadial()
    {
        // A blade left selected by the previous showing is deselected before fading in.
        ApertureRadial.SelectedBlade?.IsSelected = false;
        var sb = (Storyboard)ApertureRadial.FindResource("FadeIn");
        foreach (var timeline in sb.Children)
        {
            Storyboard.SetTarget(timeline, ApertureRadial);
        }
        sb.Begin();
        // The first tick comes 1000–7000 ms after showing, and later ticks use the handler's
        // 2000–8000 ms range.
        tweakTimer.Interval = 1000 + new Random().NextDouble() * (7000 - 1000);
        tweakTimer.Start();
    }
    internal void RaiseBladeClicked(string bladeName)
    {
        RaiseEvent(new RoutedEventArgs( BladeClickedEvent, bladeName ));
    }
    internal void RaiseEventClicked(string eventName)
    {
        // A list item whose DataContext is not a string gives a null name, which is sent as empty.
        eventName ??= string.Empty;
        eventClicked = true;
        RaiseEvent(new RoutedEventArgs(EventClickedEvent, new Tuple<string, string>(eventName, SelectedBlade)));
    }
    private void EventItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press of the left button counts. Other buttons leave the event untouched.
        if(e.LeftButton != MouseButtonState.Pressed){return;}
  
        var eventName = 
            (sender as Border)?.DataContext as string;
        RaiseEventClicked(eventName);
    }
    /// <summary>
    /// The CollectionChanged subscription moves from the old collection to the new one, so adds and
    /// removes to the current collection rebuild the blades. The blades are also rebuilt at once
    /// for the new collection.
    /// </summary>
    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var radial = (EventsRadial)d;

        if (e.OldValue is ObservableCollection<ApertureTreeViewItem> oldCollection)
        {
            oldCollection.CollectionChanged -= radial.OnItemsSourceCollectionChanged;
        }

        if (e.NewValue is ObservableCollection<ApertureTreeViewItem> newCollection)
        {
            newCollection.CollectionChanged += radial.OnItemsSourceCollectionChanged;
        }
        radial.RefreshBlades();
    }
    /// <summary>
    /// Marks presses inside the list handled so they do not bubble on to ancestor handlers.
    /// </summary>
    private void EventsListBox_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void OnBladeClicked(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while hidden, including during the hide animations.
        if (!IsShown) { return; }

        if (e.OriginalSource is not string blade) { return; }

        SelectedBlade = blade;
        RaiseBladeClicked(SelectedBlade);
        ListSource.Clear();

        // The first item whose Value equals the blade is used. With no match the list is shown
        // empty.
        ApertureTreeViewItem? item = ItemsSource.FirstOrDefault(i => i.Value == SelectedBlade);
        IEnumerable<string>? children = item?.Children.Select(c => c.Value);
        if (children != null)
        {
            ListSource?.AddRange(children);
        }

        ShowList();
    }
    private void OnItemsSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshBlades();
    /// <summary>
    /// Icons and Names are deferred LINQ queries, so they read ItemsSource again each time they are
    /// enumerated.
    /// </summary>
    private void RefreshBlades()
    {
        ApertureRadial.NumberOfBlades = ItemsSource.Count();
        ApertureRadial.Icons = ItemsSource.Select(b => b.Icon);
        ApertureRadial.Names = ItemsSource.Select(b => b.Value);
    }
}
