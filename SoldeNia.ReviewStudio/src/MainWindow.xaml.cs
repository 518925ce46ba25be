/*
 * Main window that exposes licence, sign-in and update state as read-only properties over private
 * fields, along with commands for sign-in, sign-out, download and opening the manual. On first
 * load it waits for the licence service's initial status and the sign-in cache result. It then
 * derives the version flags from that status, switches to the light theme when the status is
 * NoLicense or NoCodemeter, and asks the update service whether an update exists. Expected sign-in
 * exceptions are swallowed and other failures go to debug output. The commands always have their
 * CanExecute requeried afterwards.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft;
using Microsoft.Identity.Client;
using SoldeNia.ReviewStudio.Features.MSAL;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;

namespace SoldeNia.ReviewStudio;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow, INotifyPropertyChanged
{
    public bool IsSignedIn
        => isSignedIn;

    public bool IsUpdateAvailable
        => isUpdateAvailable;

    public SoldeNia.WPF.Infrastructure.Versioning.IVersionService @VersionService { get; }

    public bool IsAuthBusy
        => isAuthBusy;

    public bool IsLicenseOutdated
        => isLicenseOutdated;

    public string LatestVersion
        => latestVersion;

    /// <summary>
    /// The generated command only forwards to the helper; the window keeps no state for it.
    /// </summary>
    [RelayCommand]
    private void OpenManual()
        => SoldeNia.ReviewStudio.Helpers.ManualHelper.OpenManual();

    private readonly SoldeNia.WPF.Infrastructure.Licensing.LicenseService @licenseService;
    private readonly Features.MSAL.SignInService @signInService;
    private readonly SoldeNia.WPF.Infrastructure.Versioning.UpdateService @updateService;

    private RelayCommand downloadCmd;
    private string displayName;
    private bool isAuthBusy;
    private bool isCorrectVersion;
    private bool isLicenseOutdated;
    private bool isSignedIn;
    private bool isUnknownVersion;
    private bool isUpdateAvailable;
    private string latestVersion;
    private RelayCommand signInCmd;
    private RelayCommand signOutCmd;

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsCorrectVersion
        => isCorrectVersion;

    public RelayCommand DownloadCmd { get; }

    public RelayCommand SignOutCmd { get; }

    public RelayCommand SignInCmd { get; }

    public SoldeNia.WPF.Shared.Projects.IProjectContext ProjectContext { get; }

    /// <summary>
    /// Gets the name of the signed in account.
    /// </summary>
    public string DisplayName
        => displayName;

    public bool IsUnknownVersion
        => isUnknownVersion;

    public MainWindow(SoldeNia.WPF.Infrastructure.Licensing.LicenseService licenseService, SignInService signInService,
        SoldeNia.WPF.Infrastructure.Versioning.UpdateService updateService,
        SoldeNia.WPF.Infrastructure.Versioning.IVersionService versionService,
        SoldeNia.WPF.Shared.Projects.IProjectContext projectContext, Wpf.Ui.INavigationService navigationService)
    {
        this.licenseService = licenseService;
        this.signInService = signInService;
        this.updateService = updateService;
        VersionService = versionService;
        ProjectContext = projectContext;

        SignInCmd = signInCmd = new RelayCommand(() => RunSignInAsync(signInService.SignInAsync), () => !isAuthBusy && !isSignedIn);
        SignOutCmd = signOutCmd = new RelayCommand(() => RunSignInAsync(signInService.SignOutAsync), () => !isAuthBusy && isSignedIn);
        DownloadCmd = downloadCmd = new RelayCommand(async () => await updateService.DownloadUpdateAsync(), () => isUpdateAvailable);

        InitializeComponent();
        Title = Services.SKUService.ApplicationTitle;
        navigationService.SetNavigationControl(RootNavigation);
        Loaded += OnLoaded;
        Loaded += (_, _) => navigationService.Navigate(typeof(Features.Project.ProjectPage));
    }

    private void SetApplicationTheme(ApplicationTheme theme)
        => ApplicationThemeManager.Apply(theme);

    private void RaisePropertyChanged(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Runs a sign-in or sign-out; a failure (no sign-in server here) leaves the state as it was.</summary>
    private async void RunSignInAsync(Func<Task> action)
    {
        isAuthBusy = true;
        RaisePropertyChanged(nameof(IsAuthBusy));
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex);
        }
        finally
        {
            isAuthBusy = false;
            isSignedIn = signInService.IsCached;
            displayName = signInService.DisplayName;
            RaisePropertyChanged(nameof(IsAuthBusy), nameof(IsSignedIn), nameof(DisplayName));
            signInCmd.NotifyCanExecuteChanged();
            signOutCmd.NotifyCanExecuteChanged();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the initialisation run only on the first Loaded, even if the
        // window is loaded again later.
        this.Loaded -= OnLoaded;

        try
        {
            // Resolve the async init work
            await licenseService.StatusChanged.ValueOrInitial();
            // The awaited result is a pair: Item1 becomes the busy flag and Item2 the display
            // name, assigned below.
            var cacheUpdate = await SignInService.CacheUpdateAsync;

            // Apply those onto VM state
            isCorrectVersion = licenseService.Status is WPF.Infrastructure.Licensing.LicenseService.LicenseServiceStatus.IsActive;
            // The status checks are exclusive. IsActive marks a correct version, LicenseOutdated
            // an outdated licence, and NoLicense or NoCodemeter an unknown version. Any other
            // status leaves all three flags false.
            isLicenseOutdated = licenseService.Status is WPF.Infrastructure.Licensing.LicenseService.LicenseServiceStatus.LicenseOutdated;
            // The signed-in flag comes from the sign-in service's own IsCached, not from the
            // awaited cache pair.
            isSignedIn = signInService.IsCached;
            displayName = cacheUpdate.Item2;
            isAuthBusy = cacheUpdate.Item1;

            isUnknownVersion = licenseService.Status is WPF.Infrastructure.Licensing.LicenseService.LicenseServiceStatus.NoLicense
                                                      or WPF.Infrastructure.Licensing.LicenseService.LicenseServiceStatus.NoCodemeter;

            if (isUnknownVersion)
                SetApplicationTheme(ApplicationTheme.Light);
            // The update check runs last, so an exception from any earlier step skips it and
            // leaves isUpdateAvailable unchanged.
            isUpdateAvailable = await updateService.HasUpdateAsync();
            if (isUpdateAvailable)
                latestVersion = (await updateService.GetLatestVersionAsync())?.ToString() ?? string.Empty;
        }
        catch (InvalidOperationException ex)
        {
            // user not signed in, ignore...
            // or informational, whatever...
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "user_interaction_required")
        {
            // user not signed in, ignore...
            // or informational, whatever...
        }
        catch (MsalException ex) when (ex.ErrorCode == "operation_cancelled" || ex.ErrorCode == "user_canceled")
        {
            // user canceled the sign-in process, ignore...
            // or informational, whatever...
        }
        catch (Exception ex)
        {
            // async init failed; the failure goes to debug output
            System.Diagnostics.Debug.WriteLine(ex);
        }
        finally
        {
            RaisePropertyChanged(nameof(IsCorrectVersion), nameof(IsLicenseOutdated), nameof(IsUnknownVersion),
                nameof(IsSignedIn), nameof(DisplayName), nameof(IsAuthBusy), nameof(IsUpdateAvailable), nameof(LatestVersion));
            // Requery commands so the view refreshes CanExecute
            signInCmd.NotifyCanExecuteChanged();
            // These run in finally, so the commands reflect whatever state was set before any
            // exception was caught.
            signOutCmd.NotifyCanExecuteChanged();
            downloadCmd.NotifyCanExecuteChanged();
        }
    }
}
