/*
 * Page for the project details, holding the ProjectDetailsVM it works with in a read-only field. It
 * is made after a project is activated, over that project's details, and disposes the view model
 * when unloaded.
 */
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Shared.Projects;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;

namespace SoldeNia.ReviewStudio.Features.ProjectDetails;

/// <summary>
/// Interaction logic for ProjectDetailsPage.xaml
/// </summary>
public partial class ProjectDetailsPage : Page
{
    private readonly ProjectDetailsVM projectDetailsVm;

    public ProjectDetailsPage(INavigationService navigationService, IProjectContext projectContext)
    {
        projectDetailsVm = new ProjectDetailsVM(navigationService, projectContext) { Details = projectContext.Project.ProjectDetails };
        DataContext = projectDetailsVm;
        InitializeComponent();
        Unloaded += (_, _) => projectDetailsVm.Dispose();
    }
}
