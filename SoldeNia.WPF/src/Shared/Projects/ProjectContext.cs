/*
 * Holds the one open project: it finds or creates the project file, reads and writes it as
 * indented JSON, and builds the project's stores over the database file beside it. Opening runs
 * LoadAsync, or creates a fresh project and runs SaveAsync, then InitializeStoresAsync,
 * EnsureCreatedAsync and SeedDefaultsAsync. Only after that does it set IsLoaded and raise
 * ProjectChanged. The store properties throw until the stores exist. Saves asked for through
 * RequestSave are debounced, so a burst of requests writes the file once, one second after the
 * last request.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Projects.Persistence;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects
{
    public class ProjectContext : ObservableObject, IProjectContext
    {
        private const string DatabaseFileName = "project.db";

        private const string ProjectFileName = "project.sproj";

        private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = true };

        private readonly IProjectStoresFactory projectStoresFactory;

        private readonly IRecentProjectsService? recentProjectsService;

        /// <summary>
        /// Guards saveCts, so concurrent RequestSave calls cancel and replace it one at a time.
        /// </summary>
        private readonly object saveLock = new();

        /// <summary>
        /// Lets one debounced write run at a time. SaveAsync takes no token, so a write already
        /// under way finishes, and a newer request waits here, where it can still be cancelled.
        /// </summary>
        private readonly SemaphoreSlim saveSemaphore = new(1, 1);

        /// <summary>
        /// Token source of the pending debounced save; each RequestSave cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource? saveCts;

        /// <summary>
        /// Null until InitializeStoresAsync assigns it; GetStores throws InvalidOperationException
        /// while it is null.
        /// </summary>
        private IProjectStores? stores;

        private bool isLoaded;

        private IProject? project;

        public ProjectContext(IProjectStoresFactory projectStoresFactory, IRecentProjectsService? recentProjectsService = null)
        {
            this.projectStoresFactory = projectStoresFactory ?? throw new ArgumentNullException(nameof(projectStoresFactory));
            this.recentProjectsService = recentProjectsService;
        }

        public event EventHandler<IProject>? ProjectChanged;

        public IProjectDataDefinitionStore DataDefinitions => GetStores().DataDefinitions;

        public IProjectDataLogStore DataLogs => GetStores().DataLogs;

        public IProjectInspectionEventStore EventDefinitions => GetStores().InspectionEvents;

        public IProjectEventStore Events => GetStores().Events;

        public bool IsLoaded
        {
            get => isLoaded;
            private set => SetProperty(ref isLoaded, value);
        }

        public IProjectMediaStore Media => GetStores().Media;

        public IProject? Project
        {
            get => project;
            private set => SetProperty(ref project, value);
        }

        /// <summary>
        /// Returns an empty string when there is no project or no file path; for example,
        /// C:\P\project.sproj gives C:\P.
        /// </summary>
        public string ProjectDirectory
        {
            get
            {
                if (Project == null || string.IsNullOrWhiteSpace(Project.ProjectFilePath))
                {
                    return string.Empty;
                }

                return Path.GetDirectoryName(Project.ProjectFilePath) ?? string.Empty;
            }
        }

        public async Task ActivateProjectAsync(object owner, string path, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            cancellationToken.ThrowIfCancellationRequested();

            // A project file is opened and a missing one refused; any other file (an events file)
            // opens the project of its folder, creating it there when the folder has none; any
            // other path is a project folder.
            if (Path.GetExtension(path).Equals(".sproj", StringComparison.OrdinalIgnoreCase))
            {
                await InitializeAsync(File.Exists(path) ? new FileInfo(path) : throw new FileNotFoundException("The project file does not exist.", path));
            }
            else
            {
                // File.Exists is false for a folder, so an existing folder also takes the
                // DirectoryInfo branch. A file such as C:\P\events.csv opens C:\P.
                await InitializeAsync(File.Exists(path) ? new FileInfo(path).Directory! : new DirectoryInfo(path));
            }

            // Without a recent-projects service, activation ends once the project is open.
            if (recentProjectsService is null)
            {
                return;
            }

            // The recent entry keeps the project's videos, ";"-separated, for its thumbnail.
            var videos = await Media.GetVideosAsync(cancellationToken);
            // Videos a.mp4 and b.mp4 in C:\P give C:\P\a.mp4;C:\P\b.mp4. Path.Combine keeps a
            // rooted video path unchanged.
            var thumbnail = string.Join(";", videos.Select(v => Path.Combine(ProjectDirectory, v.Path)));
            // Project is set by the InitializeAsync call above, so the null-forgiving operator
            // holds here.
            await recentProjectsService.AddOrPromoteAsync(Project!.ProjectFilePath, thumbnail, cancellationToken);
        }

        public async Task InitializeAsync(DirectoryInfo directory)
        {
            ArgumentNullException.ThrowIfNull(directory);

            try
            {
                if (directory.Name == string.Empty)
                {
                    throw new ArgumentException("directory name is empty.");
                }

                if (!directory.Exists)
                {
                    directory.Create();
                }
            }
            catch (Exception ex)
            {
                // Every failure in this block, including the empty-name check, surfaces as an
                // ArgumentException whose message carries the text of the original exception.
                throw new ArgumentException($"Could not access project directory. {ex}");
            }

            // Listeners see the context as not loaded for the whole switch, until the stores are
            // ready again.
            IsLoaded = false;
            var path = Path.Combine(directory.FullName, ProjectFileName);
            var file = new FileInfo(path);

            if (file.Exists)
            {
                await LoadAsync(file.FullName);
            }
            else
            {
                // A folder without a project file gets a new project named after the folder, with
                // schema version 2. It is written at once, so the file exists before the stores
                // are built.
                Project = new SoldeNiaProject
                {
                    Created = DateTimeOffset.UtcNow,
                    DatabaseFileName = DatabaseFileName,
                    Name = directory.Name,
                    ProjectFilePath = path,
                    SchemaVersion = 2
                };

                await SaveAsync();
            }

            // Order matters here. The stores need Project for the folder and the database name,
            // the schema must exist before seeding reads categories, and IsLoaded and
            // ProjectChanged come last so subscribers find working stores.
            await InitializeStoresAsync();
            await GetStores().EnsureCreatedAsync();
            await SeedDefaultsAsync();
            IsLoaded = true;
            ProjectChanged?.Invoke(this, Project!);
        }

        public async Task InitializeAsync(FileInfo file)
        {
            ArgumentNullException.ThrowIfNull(file);

            // The file is not checked first; reading a missing file throws FileNotFoundException
            // from File.ReadAllTextAsync.
            await LoadAsync(file.FullName);
            await InitializeStoresAsync();
            await GetStores().EnsureCreatedAsync();
            await SeedDefaultsAsync();
            IsLoaded = true;
            ProjectChanged?.Invoke(this, Project!);
        }

        /// <summary>
        /// Calls at 0, 400 and 900 ms cancel the first two delays, so only the last one completes
        /// and the file is written at about 1900 ms. The returned task is discarded.
        /// </summary>
        public void RequestSave()
        {
            lock (saveLock)
            {
                saveCts?.Cancel();
                saveCts?.Dispose();
                saveCts = new CancellationTokenSource();
                _ = DebouncedSaveAsync(saveCts.Token);
            }
        }

        /// <summary>
        /// A cancellation during the delay or the semaphore wait ends the save silently.
        /// </summary>
        private async Task DebouncedSaveAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(1000, cancellationToken);
                await saveSemaphore.WaitAsync(cancellationToken);
                try
                {
                    await SaveAsync();
                }
                finally
                {
                    saveSemaphore.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private IProjectStores GetStores() => stores ?? throw new InvalidOperationException("Project stores are not initialized.");

        private async Task InitializeStoresAsync()
        {
            if (string.IsNullOrEmpty(ProjectDirectory))
            {
                throw new InvalidOperationException("Project directory is not available.");
            }

            var dbFile = Path.Combine(ProjectDirectory, Project!.DatabaseFileName);
            if (dbFile is null)
            {
                throw new InvalidOperationException("Project database path is not available.");
            }

            // Replaces any earlier stores with a set opened over this project's database file.
            stores = await projectStoresFactory.CreateAsync(dbFile);
        }

        private async Task LoadAsync(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            IsLoaded = false;

            var json = await File.ReadAllTextAsync(path);
            // A JSON literal null yields null and is refused below; malformed JSON makes the
            // serializer throw JsonException.
            var project = JsonSerializer.Deserialize<SoldeNiaProject>(json);

            if (project is null)
            {
                throw new InvalidDataException("Project file is invalid.");
            }

            // ProjectFilePath is not stored in the JSON, so it is taken from the path that was
            // read. A project moved to another folder therefore still resolves its database beside
            // the file.
            project.ProjectFilePath = path;
            Project = project;
        }

        private async Task SaveAsync()
        {
            if (Project == null || string.IsNullOrWhiteSpace(ProjectDirectory))
            {
                throw new InvalidOperationException("Project is not loaded.");
            }

            var path = Project.ProjectFilePath;
            var json = JsonSerializer.Serialize(Project, JsonSerializerOptions);

            await File.WriteAllTextAsync(path, json);
        }

        private async Task SeedDefaultsAsync()
        {
            // Defaults are seeded only when no categories exist, so reopening keeps user edits and
            // does not add the defaults twice.
            var existing = await EventDefinitions.GetCategoriesAsync().ConfigureAwait(false);

            if (existing.Count > 0)
            {
                return;
            }

            var defaults = InspectionEventDefaults.Create();
            await EventDefinitions.SaveCategoriesAsync(defaults).ConfigureAwait(false);
        }
    }

    public sealed class ProjectFile
    {
        public List<string> Videos { get; set; } = [];
    }
}
