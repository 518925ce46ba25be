/*
 * Stand-in for WPF-UI's appearance: applying a theme sets the application's background and text
 * brushes under the keys that WPF-UI's theme dictionaries use.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast
    }

    public static class ApplicationThemeManager
    {
        public static ApplicationTheme CurrentTheme { get; private set; } = ApplicationTheme.Dark;

        public static void Apply(ApplicationTheme theme)
        {
            CurrentTheme = theme;
            if (Application.Current is not { } application)
            {
                return;
            }

            bool light = theme == ApplicationTheme.Light;
            application.Resources["ApplicationBackgroundBrush"] = light ? Brushes.WhiteSmoke : new SolidColorBrush(Color.FromRgb(32, 32, 32));
            application.Resources["TextFillColorPrimaryBrush"] = light ? Brushes.Black : Brushes.White;
        }
    }
}
