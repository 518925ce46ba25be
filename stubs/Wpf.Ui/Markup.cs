/*
 * Stand-in for WPF-UI's theme and control dictionaries: the themes dictionary holds the
 * background and text brushes of its theme, the controls dictionary leaves the WPF styles as they are.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Appearance;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

namespace Wpf.Ui.Markup
{
    public class ThemesDictionary : ResourceDictionary
    {
        public ApplicationTheme Theme
        {
            set
            {
                bool light = value == ApplicationTheme.Light;
                this["ApplicationBackgroundBrush"] = light ? Brushes.WhiteSmoke : new SolidColorBrush(Color.FromRgb(32, 32, 32));
                this["TextFillColorPrimaryBrush"] = light ? Brushes.Black : Brushes.White;
            }
        }
    }

    public class ControlsDictionary : ResourceDictionary
    {
    }
}
