/*
 * Plays a fade-and-slide entrance on a ContentControl's content whenever its Content property
 * changes, except for the first change after the behavior attaches. OnAttached watches Content
 * through a property descriptor and also hooks Loaded. Loaded finds the content presenter and
 * hooks handlers that only write diagnostic log messages. Each later content change queues
 * RunEnterAnimation at Render priority. That method animates the presenter's first visual child
 * rather than the presenter itself. The presenter field is cached by whichever of Loaded or the
 * first content change reaches it first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Xaml.Behaviors;

namespace SoldeNia.WPF.Shared.Behaviors
{
    /// <summary>
    /// Attached to a ContentControl; both timing values are dependency properties, so they can be
    /// bound or styled.
    /// </summary>
    public sealed class ContentFadeTransitionBehavior : Behavior<ContentControl>
    {
        private const bool DebugTransitions = true;
        private readonly int runIndex;

        /// <summary>
        /// Default 200 ms, used by both the fade and the slide so they finish together.
        /// </summary>
        public static readonly DependencyProperty DurationMsProperty = DependencyProperty.Register(
            nameof(DurationMs), typeof(int), typeof(ContentFadeTransitionBehavior), new PropertyMetadata(200));

        /// <summary>
        /// Default 10: new content starts 10 device-independent pixels to the right (positive X)
        /// and slides left to 0.
        /// </summary>
        public static readonly DependencyProperty SlidePixelsProperty = DependencyProperty.Register(
            nameof(SlidePixels), typeof(double), typeof(ContentFadeTransitionBehavior), new PropertyMetadata(10.0));

        public int DurationMs { get => (int)GetValue(DurationMsProperty); set => SetValue(DurationMsProperty, value); }
        public double SlidePixels { get => (double)GetValue(SlidePixelsProperty); set => SetValue(SlidePixelsProperty, value); }

        /// <summary>
        /// Set on Loaded, or lazily on the first content change if that comes before Loaded.
        /// </summary>
        private ContentPresenter presenter;
        private DependencyPropertyDescriptor contentDescriptor;
        /// <summary>
        /// Only feeds the sameAsLast value in the log line.
        /// </summary>
        private object lastContent;
        private bool suppressNext;
        private int changeIndex;
        private int presenterId;
        private int layoutTick;

        protected override void OnAttached()
        {
            base.OnAttached();
            suppressNext = true; // suppress the very first Content assignment
            AssociatedObject.Loaded += OnHostLoaded;
            // ContentControl has no Content-changed event, so a descriptor value-changed
            // registration is used; it stays in place until removed, which OnDetaching does.
            contentDescriptor = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
            contentDescriptor?.AddValueChanged(AssociatedObject, OnContentChanged);
            Log("[Transition] Attached");
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Loaded -= OnHostLoaded;
            contentDescriptor?.RemoveValueChanged(AssociatedObject, OnContentChanged);
            contentDescriptor = null;
            base.OnDetaching();
        }

        /// <summary>
        /// Adds a TranslateTransform only if the presenter lacks one, so the later casts of
        /// presenter.RenderTransform to TranslateTransform hold; an existing TranslateTransform is
        /// kept as it is.
        /// </summary>
        private static void EnsureTransform(ContentPresenter p)
        {
            if (p == null) return;
            if (p.RenderTransform is TranslateTransform) return;
            p.RenderTransform = new TranslateTransform();
            p.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        /// <summary>
        /// Returns the element itself if it is a presenter, otherwise the template part named
        /// PART_ContentPresenter, otherwise null; the visual tree is not searched any deeper.
        /// </summary>
        private static ContentPresenter FindPresenter(DependencyObject root)
        {
            if (root == null) return null;
            if (root is ContentPresenter p) return p;
            if (root is Control c)
            {
                if (c.Template?.FindName("PART_ContentPresenter", c) is ContentPresenter t) return t;
                return null;
            }
            return null;
        }

        private static void Log(string message)
        {
            // The single switch for all logging in this behavior.
            if (!DebugTransitions) return;
            Debug.WriteLine(message);
        }

        /// <summary>
        /// The content root is the presenter's first visual child, which is null until the new
        /// content's visuals are created.
        /// </summary>
        private static FrameworkElement TryGetContentRoot(ContentPresenter presenter)
        {
            if (VisualTreeHelper.GetChildrenCount(presenter) == 0) return null;
            return VisualTreeHelper.GetChild(presenter, 0) as FrameworkElement;
        }

        private void OnContentChanged(object sender, EventArgs e)
        {
            // Only numbers the log lines.
            changeIndex++;
            object currentContent = AssociatedObject.Content;
            bool sameAsLast = ReferenceEquals(currentContent, lastContent);
            lastContent = currentContent;

            // Can still be null if Content changes before the host has loaded its template.
            presenter ??= FindPresenter(AssociatedObject);
            EnsureTransform(presenter);

            string contentType = currentContent?.GetType().Name ?? "null";
            string presenterId = presenter == null ? "null" : presenter.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
            Log($"[Transition] ContentChanged #{changeIndex} content={contentType} sameAsLast={sameAsLast} presenter={presenterId} suppressNext={suppressNext}");

            // With no presenter, suppressNext stays set, so the first change that does find a
            // presenter is the one suppressed.
            if (presenter == null) return;

            // Shows the first content at full opacity and in place instead of animating it in.
            if (suppressNext)
            {
                suppressNext = false;
                presenter.Opacity = 1.0;
                ((TranslateTransform)presenter.RenderTransform).X = 0;
                Log("[Transition] Suppressed first transition; forced stable state op=1 x=0");
                return;
            }

            // Deferred to Render priority so the new content's visuals exist before the animation
            // looks for their root.
            AssociatedObject.Dispatcher.InvokeAsync(() => RunEnterAnimation(presenter), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            presenter = FindPresenter(AssociatedObject);
            EnsureTransform(presenter);

            if (presenter != null)
            {
                presenterId = presenter.GetHashCode();
                presenter.LayoutUpdated += Presenter_LayoutUpdated;
                presenter.IsVisibleChanged += Presenter_IsVisibleChanged;
                if (presenter.RenderTransform is TranslateTransform tt)
                {
                    tt.Changed += Transform_Changed;
                }
            }

            Log("[Transition] HostLoaded presenter=" + (presenter == null ? "null" : presenterId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        private void Presenter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Log($"[Transition] IsVisibleChanged new={e.NewValue}");
        }

        private void Presenter_LayoutUpdated(object sender, EventArgs e)
        {
            if (presenter == null) return;
            layoutTick++;
            // Logs only on every tenth layout pass (ticks 10, 20, 30…) to keep the output small.
            if ((layoutTick % 10) != 0) return;
            var tt = (TranslateTransform)presenter.RenderTransform;
            Log($"[Transition] LayoutUpdated presenter={presenterId} op={presenter.Opacity:0.###} x={tt.X:0.###} actual=({presenter.ActualWidth:0.###},{presenter.ActualHeight:0.###})");
        }

        private void RunEnterAnimation(ContentPresenter presenter)
        {
            // Without content there is no root to animate, now or on a later pass.
            if (presenter?.Content == null) return;

            // Animate the actual content root (avoid relying on PART_ContentPresenter transforms).
            FrameworkElement root = TryGetContentRoot(presenter);
            if (root == null)
            {
                // The visual child is not generated yet, so the call is queued again at Render
                // priority and retried on a later dispatcher pass.
                AssociatedObject.Dispatcher.InvokeAsync(() => RunEnterAnimation(presenter), System.Windows.Threading.DispatcherPriority.Render);
                return;
            }

            // Ensure root has its own transform.
            var tt = root.RenderTransform as TranslateTransform;
            if (tt == null)
            {
                tt = new TranslateTransform();
                root.RenderTransform = tt;
                root.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // An animated value overrides the local value, so any running animation must be
            // cleared first or the starting values below would not take effect mid-transition.
            root.BeginAnimation(UIElement.OpacityProperty, null);
            tt.BeginAnimation(TranslateTransform.XProperty, null);

            root.Opacity = 0.0;
            tt.X = SlidePixels;

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fade = new DoubleAnimation { From = 0.0, To = 1.0, Duration = TimeSpan.FromMilliseconds(DurationMs), EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };
            var slide = new DoubleAnimation { From = SlidePixels, To = 0.0, Duration = TimeSpan.FromMilliseconds(DurationMs), EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };

            // Removing the animations afterward makes the properties fall back to the local values
            // just set, leaving exactly opacity 1 and X 0 with no animation clock holding them.
            fade.Completed += (_, _) =>
            {
                // Ensure we end exactly at layout.
                root.Opacity = 1.0;
                tt.X = 0;
                root.BeginAnimation(UIElement.OpacityProperty, null);
                tt.BeginAnimation(TranslateTransform.XProperty, null);
            };

            // With the defaults, both animations start together: the content goes from X=10 and
            // opacity 0 to X=0 and opacity 1 over 200 ms, and the cubic ease-out covers most of
            // the distance early.
            root.BeginAnimation(UIElement.OpacityProperty, fade);
            tt.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        /// <summary>
        /// Reports the presenter's transform, hooked in OnHostLoaded, not the content root's
        /// transform that RunEnterAnimation animates.
        /// </summary>
        private void Transform_Changed(object sender, EventArgs e)
        {
            if (presenter == null) return;
            var tt = (TranslateTransform)presenter.RenderTransform;
            Log($"[Transition] TransformChanged presenter={presenterId} x={tt.X:0.###}");
        }
    }
}
