/*
 * Hosts an event configuration view that exposes two commands and three visibility flags as
 * dependency properties so that parent XAML can bind or set them. It also forwards mouse wheel
 * scrolling from an inner tree view to the nearest enclosing ScrollViewer, so that scrolling over
 * the tree moves the outer container.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Views
{
    public partial class EventsConfig : UserControl
    {
        /// <summary>
        /// Registered without metadata, so both commands default to null until a parent binds them.
        /// </summary>
        public static readonly DependencyProperty NewEventCmdProperty =
            DependencyProperty.Register(nameof(NewEventCmd), typeof(ICommand), typeof(EventsConfig));

        public static readonly DependencyProperty NewEventCategoryCmdProperty =
            DependencyProperty.Register(nameof(NewEventCategoryCmd), typeof(ICommand), typeof(EventsConfig));

        /// <summary>
        /// All three flags default to true, so a host only sets the ones it wants hidden.
        /// </summary>
        public static readonly DependencyProperty ShowCollapseButtonProperty =
            DependencyProperty.Register(nameof(ShowCollapseButton), typeof(bool), typeof(EventsConfig), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowSetAsDefaultProperty =
            DependencyProperty.Register(nameof(ShowSetAsDefault), typeof(bool), typeof(EventsConfig), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowTitleProperty =
            DependencyProperty.Register(nameof(ShowTitle), typeof(bool), typeof(EventsConfig), new PropertyMetadata(true));

        public EventsConfig() => InitializeComponent();
        public ICommand NewEventCmd { get => (ICommand)GetValue(NewEventCmdProperty); set => SetValue(NewEventCmdProperty, value); }
        public ICommand NewEventCategoryCmd { get => (ICommand)GetValue(NewEventCategoryCmdProperty); set => SetValue(NewEventCategoryCmdProperty, value); }
        public bool ShowCollapseButton { get => (bool)GetValue(ShowCollapseButtonProperty); set => SetValue(ShowCollapseButtonProperty, value); }
        public bool ShowSetAsDefault { get => (bool)GetValue(ShowSetAsDefaultProperty); set => SetValue(ShowSetAsDefaultProperty, value); }
        public bool ShowTitle { get => (bool)GetValue(ShowTitleProperty); set => SetValue(ShowTitleProperty, value); }

        /// <summary>
        /// Wired as a preview handler, so it runs before the tree view's own scrolling; the sender
        /// must be a Control or the cast below throws.
        /// </summary>
        private void TreeView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marking the preview event handled keeps the tree view from consuming the wheel
                // itself, and the guard skips events another handler already took.
                e.Handled = true;
                
                // A fresh MouseWheel event carrying the same delta is built because the original
                // is now handled and cannot be reused for the ancestor.
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };

                // The search starts at the logical parent and then climbs the visual tree until it
                // reaches a ScrollViewer.
                UIElement parent = ((Control)sender).Parent as UIElement;
                while (parent != null && parent is not ScrollViewer)
                {
                    parent = VisualTreeHelper.GetParent(parent) as UIElement;
                }

                // If no ScrollViewer is found, or there is no logical parent, the wheel input is
                // simply dropped.
                parent?.RaiseEvent(eventArg);
            }
        }
    }
}
