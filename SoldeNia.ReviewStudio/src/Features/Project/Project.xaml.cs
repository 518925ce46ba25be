/*
 * Code-behind for the project page, holding its ProjectVM and an isDisposing flag that starts
 * false. The recent list is loaded each time the page is shown, and the view model is disposed when
 * the page is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using SoldeNia.WPF.Shared.Projects;
using WpfColor = System.Windows.Media.Color;

namespace SoldeNia.ReviewStudio.Features.Project;

public partial class ProjectPage : UserControl
{
    private readonly ProjectVM projectVM;
    private bool isDisposing = false;

    public ProjectPage(ProjectVM projectVM)
    {
        this.projectVM = projectVM;
        DataContext = projectVM;
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!isDisposing)
            projectVM.LoadRecentCommand.Execute(null);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        isDisposing = true;
        projectVM.Dispose();
    }
}
