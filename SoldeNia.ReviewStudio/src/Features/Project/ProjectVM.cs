/*
 * View model for the start page. It opens a project or events file chosen through dialogs, or one
 * picked from the recent list. The chosen file is activated on a background task through the
 * project context, then the recent list is reloaded and the app navigates to the project details
 * page. The recent list is mirrored into RecentProjects in place, and each entry gets its first
 * video, a thumbnail image and a missing-videos flag before ApplyRecentProjectFilter fills the
 * filtered view. Concurrent loads share one running task, and disposal only cancels disposeCts,
 * once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using SoldeNia.WPF.Shared.Toasts;
using SoldeNia.WPF.Shared.Extensions;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Wpf.Ui;

namespace SoldeNia.ReviewStudio.Features.Project;

public partial class ProjectVM : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Cancelled by Dispose; the source itself is never disposed here.
    /// </summary>
    private readonly CancellationTokenSource disposeCts = new();
    private readonly IFileDialogService fileDialogService;
    private readonly INavigationService navigationService;
    private readonly IProjectMediaRepairService projectMediaRepairService;
    private readonly IProjectThumbnailService projectThumbnailService;
    private readonly IRecentProjectsService recent;
    private readonly IToasterService toasterService;
    /// <summary>
    /// 0 until the first Dispose call swaps it to 1, so later calls return at once.
    /// </summary>
    private int disposeState;

    [ObservableProperty]
    private bool isLoading;
    /// <summary>
    /// The load currently in progress, or null. Callers arriving meanwhile await it instead of
    /// starting a second load.
    /// </summary>
    private Task? loadRecentTask;

    private string? searchText;

    public ProjectVM(
        IFileDialogService fileDialogService,
        INavigationService navigationService,
        IProjectContext projectContext,
        IProjectMediaRepairService projectMediaRepairService,
        IProjectThumbnailService projectThumbnailService,
        IRecentProjectsService recent,
        IToasterService toasterService)
    {
        this.fileDialogService = fileDialogService;
        this.navigationService = navigationService;
        this.projectMediaRepairService = projectMediaRepairService;
        this.projectThumbnailService = projectThumbnailService;
        this.recent = recent;
        this.toasterService = toasterService;
        ProjectContext = projectContext;
        RecentProjects = [];
        SearchSuggestions = [];
    }

    public string? SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
                OnSearchTextChanged();
        }
    }

    public ObservableCollection<RecentProjectItemVM> FilteredRecentProjects { get; } = [];

    private void OnSearchTextChanged()
    {
        ApplyRecentProjectFilter();
    }

    /// <summary>
    /// Shows the recent projects whose name or path contains the search text; with updateSuggestions
    /// their names become the search suggestions.
    /// </summary>
    public void ApplyRecentProjectFilter(bool updateSuggestions = true)
    {
        var text = SearchText?.Trim() ?? string.Empty;
        var matches = RecentProjects
            .Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Path.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
        FilteredRecentProjects.MakeEqualTo(matches);

        if (updateSuggestions)
            SearchSuggestions.MakeEqualTo(matches.Select(p => p.Name).Distinct());
    }

    /// <summary>
    /// Fills in missing video durations of the loaded project, if any.
    /// </summary>
    public async Task RepairMediaLinksIfNeeded(CancellationToken cancellationToken)
    {
        if (!ProjectContext.IsLoaded)
            return;

        await projectMediaRepairService.EnsureVideoDurationsAsync(ProjectContext.ProjectDirectory, ProjectContext.Media, cancellationToken);
    }

    [RelayCommand]
    private async Task OpenProject(CancellationToken cancellationToken)
    {
        // If the project dialog yields null, the events file dialog is offered next. A whitespace
        // path from either dialog ends the command.
        var path = await fileDialogService.OpenProjectFileAsync() ?? await fileDialogService.OpenEventsFileAsync();

        if (string.IsNullOrWhiteSpace(path))
            return;

        // Activation reports its own errors as toasts, so the command never faults on a bad path.
        await StartActivation(path, cancellationToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ClearRecent(CancellationToken cancellationToken)
    {
        await recent.ClearAsync(cancellationToken);
        // The reload uses CancellationToken.None so that cancelling the command after the clear
        // still refreshes the list.
        await LoadRecentAsync(false, CancellationToken.None);
    }

    public IProjectContext ProjectContext { get; }

    [RelayCommand]
    private async Task LoadRecent(CancellationToken cancellationToken)
    {
        // The repair step is not cancellable through the command token, so only the following load
        // honours it.
        await RepairMediaLinksIfNeeded(CancellationToken.None);
        await LoadRecentAsync(true, cancellationToken);
    }

    public ObservableCollection<RecentProjectItemVM> RecentProjects { get; }
    public ObservableCollection<string> SearchSuggestions { get; }

    /// <summary>
    ///     open a clicked recent project
    /// </summary>
    [RelayCommand]
    private async Task OpenRecent(RecentProjectItemVM? item, CancellationToken cancellationToken)
    {
        if (item is null)
            return;

        await StartActivation(item.Path, cancellationToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task RemoveRecent(RecentProjectItemVM? item, CancellationToken cancellationToken)
    {
        if (item is null)
            return;
        // The entry is removed from the stored list before the in-memory list, and the filtered
        // view is rebuilt from the result.
        await recent.RemoveAsync(item.Path, cancellationToken);

        RecentProjects.Remove(item);

        ApplyRecentProjectFilter();
    }

    /// <summary>
    ///     helper that normalizes path, starts a background activation task, loads recents afterwards,
    ///     and reports completion/failure via toaster.
    /// </summary>
    private async Task StartActivation(string path, CancellationToken cancellationToken)
    {
        try
        {
            // Trimming comes before GetFullPath, so " C:\p\x.proj " and "C:\p\x.proj" activate the
            // same normalized path.
            var normalized = Path.GetFullPath(path.Trim());

            // Activation runs on a thread-pool task, passing this view model and the normalized
            // path to the project context.
            await Task.Run(async () => await ProjectContext.ActivateProjectAsync(this, normalized, cancellationToken)
                .ConfigureAwait(false), cancellationToken);

            // refresh recents UI on UI thread
            await LoadRecentAsync(true, cancellationToken);

            // Navigation happens only after activation and the recent reload both succeed, because
            // any exception jumps to the catch blocks.
            navigationService.Navigate(typeof(ProjectDetails.ProjectDetailsPage));
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is written to debug output only, with no toast and no navigation.
            System.Diagnostics.Debug.WriteLine(ex);
            // ignore
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed recent reload, shows its message in an error
            // toast.
            await toasterService.ErrorAsync("Activation failed", ex.Message, cancellationToken);
        }
    }

    #region Recent Projects

    /// <summary>
    ///     load recent projects into the collection.
    /// </summary>
    private async Task LoadRecentAsync(bool showToast, CancellationToken cancellationToken)
    {
        var task = loadRecentTask;
        if (task is not null)
        {
            // A second caller waits for the running load and returns without loading again, even
            // if it asked for a different showToast value.
            await task.ConfigureAwait(false);
            return;
        }

        var loadTask = LoadRecentCoreAsync(showToast, cancellationToken);
        loadRecentTask = loadTask;
        
        try
        {
            await loadTask.ConfigureAwait(false);
        }
        finally
        {
            // Cleared only if no newer load has replaced the field, so a finishing load never
            // drops another load's task.
            if (ReferenceEquals(loadRecentTask, loadTask))
                loadRecentTask = null;
        }
    }

    private async Task LoadRecentCoreAsync(bool showToast, CancellationToken cancellationToken)
    {
        try
        {
            IsLoading = true;

            var currentRecentProjects = await recent.GetAsync(cancellationToken);

            // Items are trimmed or padded to the stored count and then overwritten in order. For
            // example, 5 items and 3 stored entries leave items 0 to 2 updated with 3 and 4
            // removed.
            while (RecentProjects.Count > currentRecentProjects.Count)
                RecentProjects.RemoveAt(RecentProjects.Count - 1);

            while (RecentProjects.Count < currentRecentProjects.Count)
                RecentProjects.Add(new RecentProjectItemVM(string.Empty));

            for (var index = 0; index < currentRecentProjects.Count; index++)
            {
                var entry = currentRecentProjects[index];
                var item = RecentProjects[index];

                item.Path = entry.Path;

                // Entries without a thumbnail value get every thumbnail field cleared and skip the
                // video lookup.
                if (string.IsNullOrWhiteSpace(entry.Thumbnail))
                {
                    item.Thumbnail = null;
                    item.ThumbnailImage = null;
                    item.HasMissingVideos = false;
                    continue;
                }

                // Only the first ;-separated value is kept as the thumbnail video, so
                // "a.mp4;b.mp4" gives "a.mp4".
                var video = entry.Thumbnail.Split(";")[0];
                item.Thumbnail = video;
                // A stored image path is used only if the file still exists on disk.
                if (entry.ThumbnailImage is not null && File.Exists(entry.ThumbnailImage))
                    item.ThumbnailImage = entry.ThumbnailImage;
                else
                    item.ThumbnailImage = null;

                // Combining the directory and file name rebuilds entry.Path itself. The flag is
                // therefore true when the first video is missing but the project file still
                // exists.
                item.HasMissingVideos = !File.Exists(video)
                                        && File.Exists(Path.Combine(Path.GetDirectoryName(entry.Path)!, Path.GetFileName(entry.Path)));

                // The thumbnail service is only consulted when no existing image was found.
                if (item.ThumbnailImage is not null || string.IsNullOrWhiteSpace(entry.Thumbnail))
                    continue;

                // No ConfigureAwait(false) in this loop: the items and the filtered list are bound,
                // so they are changed on the calling (UI) context.
                var videos = await projectThumbnailService.GetVideosAsync(entry.Thumbnail, cancellationToken);
                // An entry whose thumbnail value yields no videos keeps a null image.
                if (videos.Count is 0)
                    continue;

                var thumbnailImage =
                    await projectThumbnailService.GetOrCreateThumbnailImageAsync(entry.Path, videos, cancellationToken);
                if (thumbnailImage is not null)
                    item.ThumbnailImage = thumbnailImage;

                // After the main image, one more image is requested per extra video, each paired
                // with the first. Three videos give the pairs [0,1] and [0,2], and those results
                // are not stored on the item.
                for (var videoIndex = 1; videoIndex < videos.Count; videoIndex++)
                {
                    _ = await projectThumbnailService
                        .GetOrCreateThumbnailImageAsync(entry.Path, [videos[0], videos[videoIndex]], cancellationToken);
                }
            }

            // The filter is reapplied once after all items are updated, not per item.
            ApplyRecentProjectFilter(false);

            if (showToast)
            {
                // The title reports the stored count, for example "Recent Projects (3 loaded)" or
                // "Recent Projects (none found)".
                await toasterService.CompleteAsync(toast =>
                {
                    toast.Title = "Recent Projects"
                                  + (currentRecentProjects.Count > 0
                                      ? $" ({currentRecentProjects.Count} loaded)"
                                      : " (none found)");
                    toast.Content = null;
                }, cancellationToken);
            }
        }
        catch (Exception e)
        {
            // Failures are silent when showToast is false; items updated before the failure keep
            // their new values.
            if (showToast)
            {
                await toasterService.ErrorAsync(toast =>
                {
                    toast.Title = "Load failed";
                    toast.Content = e.Message;
                }, cancellationToken);
            }
        }
        finally
        {
            // Cleared in finally, so the loading indicator drops on success, failure and
            // cancellation alike.
            IsLoading = false;
        }
    }

    #endregion

    #region IDisposable Support

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposeState, 1) != 0)
            return;

        disposeCts.Cancel();
    }

    /// <summary>
    /// Disposal is synchronous, so the async form wraps Dispose and returns an already completed
    /// task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    #endregion
}
