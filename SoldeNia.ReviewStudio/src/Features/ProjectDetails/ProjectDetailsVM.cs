/*
 * View model for the project details page that holds navigation, the project context and the
 * details object. Details is required and init-only, so it must be supplied when the object is
 * created and cannot be replaced afterwards. Each edit of the details asks the project context to
 * save; GoToPlayer takes the user on to the player page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Shared.Projects;
using System.Windows.Controls;
using Wpf.Ui;

namespace SoldeNia.ReviewStudio.Features.ProjectDetails;

public partial class ProjectDetailsVM : ObservableObject, IDisposable, IAsyncDisposable
{
    private readonly INavigationService navigationService;
    private readonly IProjectContext projectContext;
    private SoldeNia.WPF.Features.ProjectDetails.ProjectDetails details;

    /// <summary>
    /// The toolkit generates an IsConnected property from this field that raises PropertyChanged on
    /// change.
    /// </summary>
    [ObservableProperty]
    private bool isConnected;

    public ProjectDetailsVM(INavigationService navigationService, IProjectContext projectContext)
    {
        this.navigationService = navigationService;
        this.projectContext = projectContext;
    }

    public required SoldeNia.WPF.Features.ProjectDetails.ProjectDetails Details
    {
        get => details;
        init
        {
            details = value;
            details.PropertyChanged += OnDetailsChanged;
            foreach (var detail in details.CustomDetails)
                detail.PropertyChanged += OnDetailsChanged;
        }
    }

    private void OnDetailsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => projectContext.RequestSave();

    [RelayCommand]
    private void GoToPlayer()
    {
        navigationService.Navigate(typeof(Player.PlayerPage));
    }

    public void Dispose()
    {
        details.PropertyChanged -= OnDetailsChanged;
        foreach (var detail in details.CustomDetails)
            detail.PropertyChanged -= OnDetailsChanged;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
