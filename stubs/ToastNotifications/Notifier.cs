/*
 * Stand-in for the ToastNotifications library: a Notifier shows each message as a small topmost
 * window in a corner of its owner window and closes it when its lifetime ends, keeping at most the
 * configured number open at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications
{
    public sealed class NotifierConfiguration
    {
        public IPositionProvider? PositionProvider { get; set; }
        public INotificationsLifetimeSupervisor? LifetimeSupervisor { get; set; }
        public Dispatcher? Dispatcher { get; set; }
        public DisplayOptions DisplayOptions { get; } = new();
    }

    public sealed class DisplayOptions
    {
        public bool TopMost { get; set; }
        public double Width { get; set; } = 300;
    }

    public sealed class Notifier : IDisposable
    {
        private readonly NotifierConfiguration configuration = new();
        private readonly List<Window> open = new();

        public Notifier(Action<NotifierConfiguration> configure)
        {
            configure(configuration);
        }

        public void Show(string message, Brush background, MessageOptions options)
        {
            var supervisor = configuration.LifetimeSupervisor as TimeAndCountBasedLifetimeSupervisor;
            if (supervisor is not null && open.Count >= supervisor.MaximumCount.Count)
            {
                open[0].Close();
            }

            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = configuration.DisplayOptions.TopMost,
                Width = configuration.DisplayOptions.Width,
                SizeToContent = SizeToContent.Height,
                Background = background,
                Content = new TextBlock
                {
                    Text = message, Foreground = Brushes.White, Margin = new Thickness(12),
                    TextWrapping = TextWrapping.Wrap, FontSize = options.FontSize ?? 14
                }
            };
            window.Closed += (_, _) => open.Remove(window);
            window.MouseLeftButtonDown += (_, _) => window.Close();
            open.Add(window);
            window.Show();
            configuration.PositionProvider?.Place(window, open.Count - 1);

            var timer = new DispatcherTimer { Interval = supervisor?.Lifetime ?? TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!(options.FreezeOnMouseEnter && window.IsMouseOver))
                {
                    window.Close();
                }
                else
                {
                    timer.Start();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            foreach (var window in open.ToList())
            {
                window.Close();
            }
        }
    }
}

namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        public double? FontSize { get; set; }
        public bool FreezeOnMouseEnter { get; set; }
    }
}

namespace ToastNotifications.Lifetime
{
    public interface INotificationsLifetimeSupervisor
    {
    }

    public sealed class MaximumNotificationCount
    {
        private MaximumNotificationCount(int count) => Count = count;

        public int Count { get; }

        public static MaximumNotificationCount FromCount(int count) => new(count);
    }

    public sealed class TimeAndCountBasedLifetimeSupervisor(TimeSpan lifetime, MaximumNotificationCount maximumCount)
        : INotificationsLifetimeSupervisor
    {
        public TimeSpan Lifetime { get; } = lifetime;
        public MaximumNotificationCount MaximumCount { get; } = maximumCount;
    }
}

namespace ToastNotifications.Position
{
    public enum Corner
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft
    }

    public interface IPositionProvider
    {
        void Place(Window toast, int index);
    }

    /// <summary>Stacks toasts in a corner of a window, offset by the given margins.</summary>
    public sealed class WindowPositionProvider(Window? parent, Corner corner, double offsetX, double offsetY)
        : IPositionProvider
    {
        public void Place(Window toast, int index)
        {
            Rect area = parent is null
                ? SystemParameters.WorkArea
                : new Rect(parent.Left, parent.Top, parent.ActualWidth, parent.ActualHeight);
            double stacked = index * (toast.ActualHeight + 4);
            bool right = corner is Corner.TopRight or Corner.BottomRight;
            bool bottom = corner is Corner.BottomRight or Corner.BottomLeft;
            toast.Left = right ? area.Right - toast.Width - offsetX : area.Left + offsetX;
            toast.Top = bottom ? area.Bottom - toast.ActualHeight - offsetY - stacked : area.Top + offsetY + stacked;
        }
    }
}

namespace ToastNotifications.Messages
{
    public static class NotifierExtensions
    {
        public static void ShowError(this Notifier notifier, string message, Core.MessageOptions options) =>
            notifier.Show(message, Brushes.Firebrick, options);

        public static void ShowInformation(this Notifier notifier, string message, Core.MessageOptions options) =>
            notifier.Show(message, Brushes.SteelBlue, options);

        public static void ShowWarning(this Notifier notifier, string message, Core.MessageOptions options) =>
            notifier.Show(message, Brushes.DarkOrange, options);
    }
}
