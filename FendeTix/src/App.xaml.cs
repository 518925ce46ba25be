using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FendeTix;

/// <summary>
///     Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // https://stackoverflow.com/questions/22899548/disable-wpf-hardware-acceleration
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        base.OnStartup(e);
    }
}
