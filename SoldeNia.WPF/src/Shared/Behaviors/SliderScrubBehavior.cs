/*
 * Lets a Slider jump to the pointer when the user presses anywhere on it, not just on the thumb,
 * and then follow the mouse until release. Setting either command property hooks the slider's
 * preview mouse events and, once it has loaded, its thumb's drag events. A press away from the
 * thumb sets the value from the pointer, captures the mouse and runs DragStartedCommand. Moves
 * keep updating the value, and release, lost capture or a button no longer held runs
 * DragCompletedCommand. The private IsTrackScrubbing flag on each slider keeps track scrubs apart
 * from ordinary thumb drags, which raise the same two commands.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.Behaviors;

/// <summary>
/// A Behavior that allows a Slider to be scrubbed directly (without having to drag the thumb)
/// </summary>
public static class SliderScrubBehavior
{
    /// <summary>
    /// Runs with a null parameter, and only if CanExecute(null) is true, when a thumb drag
    /// completes or a track scrub ends.
    /// </summary>
    public static readonly DependencyProperty DragCompletedCommandProperty =
        DependencyProperty.RegisterAttached("DragCompletedCommand", typeof(ICommand), typeof(SliderScrubBehavior), new PropertyMetadata(null, OnCommandsChanged));

    /// <summary>
    /// Runs under the same rule when a thumb drag starts or a press on the track begins a scrub.
    /// </summary>
    public static readonly DependencyProperty DragStartedCommandProperty =
        DependencyProperty.RegisterAttached("DragStartedCommand", typeof(ICommand), typeof(SliderScrubBehavior), new PropertyMetadata(null, OnCommandsChanged));

    /// <summary>
    /// Private per-slider flag that is true from a track press until EndTrackScrub. Every mouse
    /// handler checks it, so moves and releases during a thumb drag are left alone.
    /// </summary>
    private static readonly DependencyProperty IsTrackScrubbingProperty =
        DependencyProperty.RegisterAttached("IsTrackScrubbing", typeof(bool), typeof(SliderScrubBehavior), new PropertyMetadata(false));

    public static ICommand GetDragCompletedCommand(DependencyObject element)
    {
        return (ICommand)element.GetValue(DragCompletedCommandProperty);
    }

    public static ICommand GetDragStartedCommand(DependencyObject element)
    {
        return (ICommand)element.GetValue(DragStartedCommandProperty);
    }

    public static void SetDragCompletedCommand(DependencyObject element, ICommand value)
    {
        element.SetValue(DragCompletedCommandProperty, value);
    }

    public static void SetDragStartedCommand(DependencyObject element, ICommand value)
    {
        element.SetValue(DragStartedCommandProperty, value);
    }

    /// <summary>
    /// Ends a track scrub at most once. Release, lost capture and a missed button-up all call it,
    /// and the guard turns later calls into no-ops.
    /// </summary>
    private static void EndTrackScrub(Slider slider)
    {
        if (!GetIsTrackScrubbing(slider))
        {
            return;
        }

        // The flag is cleared before capture is released on purpose. Mouse.Capture(null) raises
        // LostMouseCapture, which calls back into this method and now stops at the guard, so the
        // completed command runs only once.
        SetIsTrackScrubbing(slider, false);

        if (Mouse.Captured == slider)
        {
            Mouse.Capture(null);
        }

        var command = GetDragCompletedCommand(slider);
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T typedParent)
            {
                return typedParent;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Walks up from the dragged thumb to the Slider that owns it. It returns null if none is
    /// found, and the thumb event is then ignored.
    /// </summary>
    private static Slider? FindSlider(object source)
    {
        if (source is not DependencyObject start)
        {
            return null;
        }

        DependencyObject? current = start;
        while (current != null)
        {
            if (current is Slider slider)
            {
                return slider;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private static bool GetIsTrackScrubbing(DependencyObject element)
    {
        return (bool)element.GetValue(IsTrackScrubbingProperty);
    }

    /// <summary>
    /// Runs on every change of either command. Removing each handler before adding it keeps one
    /// subscription per handler, even when both properties are set.
    /// </summary>
    private static void OnCommandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider)
        {
            return;
        }

        slider.Loaded -= Slider_Loaded;
        slider.Loaded += Slider_Loaded;

        slider.PreviewMouseLeftButtonDown -= Slider_PreviewMouseLeftButtonDown;
        slider.PreviewMouseMove -= Slider_PreviewMouseMove;
        slider.PreviewMouseLeftButtonUp -= Slider_PreviewMouseLeftButtonUp;
        slider.LostMouseCapture -= Slider_LostMouseCapture;

        slider.PreviewMouseLeftButtonDown += Slider_PreviewMouseLeftButtonDown;
        slider.PreviewMouseMove += Slider_PreviewMouseMove;
        slider.PreviewMouseLeftButtonUp += Slider_PreviewMouseLeftButtonUp;
        slider.LostMouseCapture += Slider_LostMouseCapture;
    }

    private static void SetIsTrackScrubbing(DependencyObject element, bool value)
    {
        element.SetValue(IsTrackScrubbingProperty, value);
    }

    /// <summary>
    /// The thumb exists only after the template is applied, so its drag events are hooked here. A
    /// template without a Track named PART_Track gets track scrubbing only.
    /// </summary>
    private static void Slider_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // get the track and the Thumb
        if (slider.Template.FindName("PART_Track", slider) is not Track track)
        {
            return;
        }

        Thumb? thumb = track.Thumb;
        if (thumb != null)
        {
            thumb.DragStarted -= Thumb_DragStarted;
            thumb.DragCompleted -= Thumb_DragCompleted;

            thumb.DragStarted += Thumb_DragStarted;
            thumb.DragCompleted += Thumb_DragCompleted;
        }
    }

    /// <summary>
    /// Covers capture taken away by something other than EndTrackScrub, so the scrub is not left
    /// running.
    /// </summary>
    private static void Slider_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        if (!GetIsTrackScrubbing(slider))
        {
            return;
        }

        EndTrackScrub(slider);
    }

    private static void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // let normal Thumb dragging do its thing
        if (FindParent<Thumb>(e.OriginalSource as DependencyObject) != null)
        {
            return;
        }

        var point = e.GetPosition(slider);
        // If the slider has no size yet, nothing is set and the event stays unhandled.
        if (TryUpdateValueFromMouse(slider, point))
        {
            SetIsTrackScrubbing(slider, true);
            slider.CaptureMouse();

            var command = GetDragStartedCommand(slider);
            if (command?.CanExecute(null) == true)
            {
                command.Execute(null);
            }

            // Applies the pointer position again after DragStartedCommand has run, so the value
            // matches the pointer even if the command changed Value.
            TryUpdateValueFromMouse(slider, point);
            // Marking the preview event handled keeps the slider's own click handling from moving
            // the value as well.
            e.Handled = true;
        }
    }

    private static void Slider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        if (GetIsTrackScrubbing(slider))
        {
            // Applies the release position before the scrub ends, so the completed command sees
            // the final value.
            TryUpdateValueFromMouse(slider, e.GetPosition(slider));
            EndTrackScrub(slider);
            e.Handled = true;
        }
    }

    private static void Slider_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        if (!GetIsTrackScrubbing(slider))
        {
            return;
        }

        // A move with the left button no longer down means the release was not seen here, so the
        // scrub ends instead of following a hovering mouse.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndTrackScrub(slider);
            return;
        }

        TryUpdateValueFromMouse(slider, e.GetPosition(slider));

        e.Handled = true;
    }

    private static void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        Slider? slider = FindSlider(sender);
        if (slider == null)
        {
            return;
        }

        var command = GetDragCompletedCommand(slider);
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }

    private static void Thumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        Slider? slider = FindSlider(sender);
        if (slider == null)
        {
            return;
        }

        var command = GetDragStartedCommand(slider);
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Maps a point over the whole slider, not only its track, to a value. For example, a
    /// horizontal slider 200 wide from 0 to 100 with the pointer at X=50 gives ratio 0.25 and value
    /// 25. It returns false only when the slider has no size.
    /// </summary>
    private static bool TryUpdateValueFromMouse(Slider slider, Point point)
    {
        if (slider.ActualWidth <= 0 || slider.ActualHeight <= 0)
        {
            return false;
        }

        // Y grows downward, so the vertical ratio is inverted to put Minimum at the bottom.
        double ratio = slider.Orientation == Orientation.Horizontal
            ? point.X / slider.ActualWidth
            : 1.0 - (point.Y / slider.ActualHeight);

        ratio = Math.Max(0.0, Math.Min(1.0, ratio));
        if (slider.IsDirectionReversed)
        {
            ratio = 1.0 - ratio;
        }

        double value = slider.Minimum + ((slider.Maximum - slider.Minimum) * ratio);

        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Snaps to the nearest multiple of TickFrequency above Minimum. Math.Round rounds
            // halves to even, so 25 with ticks of 10 gives 2.5, which rounds to 2, giving 20.
            value = slider.Minimum + Math.Round((value - slider.Minimum) / slider.TickFrequency) * slider.TickFrequency;
        }

        // Clamps again because snapping can overshoot Maximum when the range is not a whole number
        // of ticks.
        value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        slider.Value = value;

        return true;
    }
}
