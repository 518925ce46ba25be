/*
 * Page for the project details, holding the ProjectDetailsVM it works with in a read-only field.
 */
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Infrastructure.Extensions;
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
}
