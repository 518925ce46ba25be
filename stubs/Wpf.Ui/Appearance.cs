/*
 * Stand-in for WPF-UI's appearance: applying a theme sets the application's background and text
 * brushes of that theme over the application's resources.
 */
using System.Windows;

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

            application.Resources.MergedDictionaries.Add(new Markup.ThemesDictionary { Theme = theme });
        }
    }
}
