/*
 * The licence tool's window: a LicenseVM as its data context; on load it reads the licences and
 * offers to create a virtual container.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeTix;

public partial class MainWindow : Window
{
    private readonly LicenseVM vm = new LicenseVM();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (sender, e) =>
        {
            vm.RefreshLicenseDetailsCmd.Execute(null);
            await vm.PromptCreateContainer();
        };
    }

    private void Product_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (vm.Product != null)
        {
            vm.ProductChanged.Execute(null);
        }
    }
}
