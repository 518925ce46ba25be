/*
 * Projects: a new project folder gets its file, its tables and the default event categories and
 * reopens; each store round-trips what it saves; the start page's view model activates, lists,
 * filters, removes and clears recent projects.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.ReviewStudio.Features.Project;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Media;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using SoldeNia.WPF.Shared.Toasts;
using System.Reflection;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SoldeNia.Tests;

public sealed class ProjectTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("project");

    private readonly RecentProjectsService recent = new("ReviewStudioTests-" + Guid.NewGuid().ToString("N"));
    private readonly Fakes fakes = new();

    public void Dispose()
    {
        root.Delete(true);
        var recentFile = (string)typeof(RecentProjectsService).GetField("filePath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(recent)!;
        Directory.Delete(Path.GetDirectoryName(recentFile)!, true);
    }

    private ProjectVM NewVM() => new(fakes, fakes, new ProjectContext(new ProjectStoresFactory(), recent),
        new ProjectMediaRepairService(new MFileMetaDataService()), new ProjectThumbnailService(DispatchProxy.Create<IThumbnailService, NoRenderer>(), new ProjectStoresFactory()), recent, fakes);

    private async Task<IProjectStores> NewStoresAsync()
    {
        var stores = await new ProjectStoresFactory().CreateAsync(Path.Combine(root.FullName, "project.db"));
        await stores.EnsureCreatedAsync();
        return stores;
    }

    [Fact]
    public async Task NewProjectFolderGetsFileTablesAndDefaultCategoriesAndReopens()
    {
        var folder = new DirectoryInfo(Path.Combine(root.FullName, "Dive 1"));
        var context = new ProjectContext(new ProjectStoresFactory());
        await context.InitializeAsync(folder);

        var file = Path.Combine(folder.FullName, "project.sproj");
        Assert.True(File.Exists(file));
        Assert.True(File.Exists(Path.Combine(folder.FullName, "project.db")));
        var categories = await context.EventDefinitions.GetCategoriesAsync();
        Assert.Equal(InspectionEventDefaults.Create().Select(c => c.Name), categories.Select(c => c.Name));

        var reopened = new ProjectContext(new ProjectStoresFactory());
        await reopened.InitializeAsync(new FileInfo(file));
        Assert.True(reopened.IsLoaded);
        Assert.Equal("Dive 1", reopened.Project.Name);
        Assert.Equal(categories.Count, (await reopened.EventDefinitions.GetCategoriesAsync()).Count);
    }

    [Fact]
    public async Task DatabaseMadeWithoutMigrationsIsAdoptedNotRecreated()
    {
        var dbFile = Path.Combine(root.FullName, "project.db");
        var options = new DbContextOptionsBuilder<ReviewStudioDbContext>().UseSqlite($"Data Source={dbFile};Pooling=False").Options;
        await using (var db = new ReviewStudioDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
        }

        var stores = await NewStoresAsync();
        await stores.DataLogs.AddAsync(new DataLog(DateTimeOffset.UtcNow, "x"));
        Assert.Single(await stores.DataLogs.GetAllAsync());
    }

    [Fact]
    public async Task EventStoreAddsUpdatesAndDeletes()
    {
        var events = (await NewStoresAsync()).Events;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var saved = await events.AddAsync(new EventRecord(time, "Anomaly", "Corrosion", Severity.High, "d", "Pipe 1"));
        Assert.True(saved.Id > 0);

        saved.Data = "changed";
        await events.UpdateAsync(saved);
        var read = Assert.Single(await events.GetAllAsync());
        Assert.Equal((time, "Corrosion", Severity.High, "changed", "Pipe 1"), (read.Timestamp, read.EventName, read.Severity, read.Data, read.ProjectPlanItem));

        await events.DeleteAsync(saved.Id);
        Assert.Empty(await events.GetAllAsync());
    }

    [Fact]
    public async Task MediaStoreRoundTripsVideosAndImages()
    {
        var media = (await NewStoresAsync()).Media;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var video = new VideoInfo { ChannelNumber = 2, Created = time, Path = "v.mp4", SessionId = Guid.NewGuid() };
        await media.AddVideoAsync(video);
        video.Duration = TimeSpan.FromMinutes(3);
        await media.UpdateVideoAsync(video);
        await media.AddImageAsync(new ImageInfo { ChannelNumber = 2, Created = time.AddSeconds(1), Path = "i.png" });

        var read = Assert.Single(await media.GetVideosAsync());
        Assert.Equal((2, time, TimeSpan.FromMinutes(3), "v.mp4", video.SessionId), (read.ChannelNumber, read.Created, read.Duration, read.Path, read.SessionId));
        Assert.Equal("i.png", (await media.GetImageAtTimeAsync(time, 2, TimeSpan.FromSeconds(2)))?.Path);
        Assert.Null(await media.GetImageAtTimeAsync(time, 1, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task DataLogStoreRoundTripsAndFindsNearestData()
    {
        var logs = (await NewStoresAsync()).DataLogs;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        await logs.AddRangeAsync([new DataLog(time, "$A,1"), new DataLog(time.AddSeconds(5), "$A,2")]);

        Assert.Equal(["$A,1", "$A,2"], (await logs.GetAllAsync()).Select(l => l.Data));
        Assert.Equal("$A,2", await logs.GetDataAtTimeAsync(time.AddSeconds(4), TimeSpan.FromSeconds(3)));
        Assert.Single(await logs.GetRangeAsync(time.AddSeconds(1), time.AddSeconds(9)));
    }

    [Fact]
    public async Task DefinitionStoresReplaceWhatTheySaved()
    {
        var stores = await NewStoresAsync();
        await stores.DataDefinitions.SaveAsync([new DataDefinition { Expression = "old" }]);
        await stores.DataDefinitions.SaveAsync([new DataDefinition { Expression = "^x", Definitions = { [1] = "Depth" } }]);
        var definition = Assert.Single(await stores.DataDefinitions.GetAsync());
        Assert.Equal(("^x", "Depth"), (definition.Expression, definition.Definitions[1]));

        await stores.InspectionEvents.SaveCategoriesAsync([new InspectionEventCategory { Name = "C", Icon = "I", InspectionEvents = [new InspectionEvent("E", 2, ["a", "b"], false)] }]);
        var category = Assert.Single(await stores.InspectionEvents.GetCategoriesAsync());
        var evt = Assert.Single(category.InspectionEvents);
        Assert.Equal(("C", "I", "E", 2, false), (category.Name, category.Icon, evt.Name, evt.Severity, evt.TakeStill));
        Assert.Equal(["a", "b"], evt.Fields);
    }

    // ProjectVM's StartActivation (the open commands) names the details page's type, a WPF Page that
    // cannot load here, so activation is run through the project context that it calls.
    [Fact]
    public async Task ActivatedProjectIsListedAsRecentByProjectVM()
    {
        var folder = Path.Combine(root.FullName, "Dive 2");
        var earlier = new ProjectContext(new ProjectStoresFactory());
        await earlier.InitializeAsync(new DirectoryInfo(folder));
        await earlier.Media.AddVideoAsync(new VideoInfo { Created = DateTimeOffset.UtcNow, Path = "clip.mp4" });
        var vm = NewVM();

        await vm.ProjectContext.ActivateProjectAsync(vm, Path.Combine(folder, "project.sproj"));
        await vm.LoadRecentCommand.ExecuteAsync(null);

        Assert.True(vm.ProjectContext.IsLoaded);
        var item = Assert.Single(vm.FilteredRecentProjects);
        Assert.Equal((Path.Combine(folder, "project.sproj"), "Dive 2"), (item.Path, item.Name));
        Assert.Equal(Path.Combine(folder, "clip.mp4"), item.Thumbnail);
        Assert.True(item.HasMissingVideos);
        Assert.Empty(fakes.Errors);
    }

    [Fact]
    public async Task AnEventsFileOpensTheProjectOfItsFolderAndAMissingProjectFileIsRefused()
    {
        var folder = root.CreateSubdirectory("Survey C").FullName;
        var eventsFile = Path.Combine(folder, "events.csv");
        File.WriteAllText(eventsFile, "not a project");
        var context = new ProjectContext(new ProjectStoresFactory(), recent);
        var changed = new List<string?>();
        context.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await context.ActivateProjectAsync(this, eventsFile);
        var projectFile = Path.Combine(folder, "project.sproj");
        Assert.Equal(("Survey C", projectFile), (context.Project.Name, context.Project.ProjectFilePath));
        Assert.Contains(nameof(IProjectContext.Project), changed);
        Assert.Equal(projectFile, Assert.Single(await recent.GetAsync()).Path);

        var created = context.Project.Created;
        await context.ActivateProjectAsync(this, eventsFile);
        Assert.Equal(created, context.Project.Created);

        var missing = Path.Combine(root.FullName, "Survey D", "project.sproj");
        await Assert.ThrowsAsync<FileNotFoundException>(() => context.ActivateProjectAsync(this, missing));
        Assert.False(Directory.Exists(Path.GetDirectoryName(missing)));
        Assert.Equal(projectFile, Assert.Single(await recent.GetAsync()).Path);
    }

    [Fact]
    public async Task ProjectVMFiltersRemovesAndClearsRecentProjects()
    {
        foreach (var name in new[] { "Alpha", "Beta", "Alphabet" })
        {
            await recent.AddOrPromoteAsync(Path.Combine(root.FullName, name, "project.sproj"));
        }
        var vm = NewVM();
        await vm.LoadRecentCommand.ExecuteAsync(null);
        Assert.Equal("Recent Projects (3 loaded)", Assert.Single(fakes.Completes));

        vm.SearchText = "ALPHA";
        Assert.Equal(["Alphabet", "Alpha"], vm.FilteredRecentProjects.Select(p => p.Name));
        Assert.Equal(["Alphabet", "Alpha"], vm.SearchSuggestions);

        await vm.RemoveRecentCommand.ExecuteAsync(vm.FilteredRecentProjects[1]);
        Assert.Equal("Alphabet", Assert.Single(vm.FilteredRecentProjects).Name);
        Assert.Equal(2, (await recent.GetAsync()).Count);

        await vm.ClearRecentCommand.ExecuteAsync(null);
        Assert.Empty(vm.RecentProjects);
        Assert.Empty(vm.FilteredRecentProjects);
        Assert.Empty(await recent.GetAsync());
    }

    /// <summary>
    /// The dialog, navigation and toasts of the start page.
    /// </summary>
    private sealed class Fakes : IFileDialogService, INavigationService, IToasterService
    {
        public List<string> Completes = [], Errors = [];
        public List<Type> Pages = [];

        public Task<string?> OpenProjectFileAsync() => Task.FromResult<string?>(null);
        public Task<string?> OpenEventsFileAsync() => Task.FromResult<string?>(null);
        public bool SaveFileDialog(out string path, string title, string defaultFilename, string filter, string defaultExtension) => throw new NotSupportedException();
        public string OpenFileDialog(string title, string filter) => throw new NotSupportedException();
        public string[] OpenFilesDialog(string title, string filter) => throw new NotSupportedException();

        public bool Navigate(Type pageType)
        {
            Pages.Add(pageType);
            return true;
        }

        public void SetNavigationControl(INavigationView navigation) { }

        public void ShowError(string message) => Errors.Add(message);
        public void ShowInformation(string message) => Completes.Add(message);
        public void ShowWarning(string message) { }
        public Task ErrorAsync(string title, string message, CancellationToken ct) => ErrorAsync(t => (t.Title, t.Content) = (title, message), ct);
        public Task ErrorAsync(Action<Toast> configure, CancellationToken ct) => Record(Errors, configure);
        public Task CompleteAsync(Action<Toast> configure, CancellationToken ct) => Record(Completes, configure);

        private static Task Record(List<string> list, Action<Toast> configure)
        {
            var toast = new Toast();
            configure(toast);
            list.Add(toast.ToString());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Thumbnails need the video renderer, which is not here; these tests never reach it.
    /// </summary>
    public class NoRenderer : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => throw new NotSupportedException();
    }
}
