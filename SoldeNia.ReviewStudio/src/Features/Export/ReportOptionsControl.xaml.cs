using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SoldeNia.WPF.Features.ReportGeneration;

namespace SoldeNia.ReviewStudio.Features.Export;

public partial class ReportOptionsControl : UserControl
{
    public ReportOptionsControl()
    {
        InitializeComponent();
    }

    private ReportsVM? ViewModel => DataContext as ReportsVM;

    // ReportsVM fills its templates, rows and columns on a worker thread: let the bound lists take those changes.
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not ReportsVM vm)
            return;
        BindingOperations.EnableCollectionSynchronization(vm.Templates, vm.Templates);
        BindingOperations.EnableCollectionSynchronization(vm.CustomReportRows, vm.CustomReportRows);
        BindingOperations.EnableCollectionSynchronization(vm.CustomReportColumns, vm.CustomReportColumns);
    }

    // A row or column picked by hand turns the template into the custom one.
    private void Row_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm || sender is not CheckBox { Content: string key } box)
            return;
        vm.CustomReportRows[key] = box.IsChecked == true;
        vm.RowClickedCmd.Execute(null);
    }

    private void Column_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm || sender is not CheckBox { Content: string key } box)
            return;
        (box.IsChecked == true ? vm.ColumnCheckedCmd : vm.ColumnUncheckedCmd).Execute(key);
        vm.ColClickedCmd.Execute(null);
    }
}
