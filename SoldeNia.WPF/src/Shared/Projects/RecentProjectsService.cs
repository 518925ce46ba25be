/*
 * Keeps the most-recently-opened projects in a JSON file under the user's application data folder.
 * It also defines the entry type stored there and a view model for showing an entry. Each
 * operation reads the whole file, changes the list in memory and writes it all back; nothing is
 * cached between calls. Paths match ignoring case, the newest entry comes first, and the list is
 * cut to twelve entries on add and on read.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Shared.Projects
{
    public sealed class RecentProjectEntry
    {
        public DateTimeOffset LastOpened { get; set; }

        /// <summary>
        /// The key of an entry; every lookup compares it ignoring case.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// The project's videos, ";"-separated.
        /// </summary>
        public string? Thumbnail { get; init; }

        /// <summary>
        /// Path of a saved image; AddOrPromoteAsync carries it over and UpdateThumbnailAsync
        /// replaces it.
        /// </summary>
        public string? ThumbnailImage { get; init; }
    }

    public partial class RecentProjectItemVM : ObservableObject
    {
        public RecentProjectItemVM(string path)
        {
            Path = path;
        }

        /// <summary>
        /// C:\Work\Dam\project.sproj gives the Folder C:\Work\Dam, and Name then gives Dam, the
        /// folder's name rather than the file's.
        /// </summary>
        public string Folder => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;

        [ObservableProperty]
        public partial bool HasMissingVideos { get; set; }

        public DateTimeOffset LastOpened { get; init; }

        public string Name => System.IO.Path.GetFileName(Folder);

        /// <summary>
        /// Folder and Name are computed from Path, so a change to Path also raises change
        /// notifications for both.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Folder), nameof(Name))]
        public partial string Path { get; set; }

        [ObservableProperty]
        public partial string? Thumbnail { get; set; }

        [ObservableProperty]
        public partial string? ThumbnailImage { get; set; }
    }

    public sealed class RecentProjectsService : IRecentProjectsService
    {
        private const int MaxItems = 12;

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private readonly string filePath;

        /// <summary>
        /// The list lives in the ApplicationData folder under SoldeNia\&lt;applicationName&gt;.
        /// That folder is created here, so constructing the service touches the file system.
        /// </summary>
        public RecentProjectsService(string applicationName = "ReviewStudio")
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldeNia", applicationName);
            Directory.CreateDirectory(folder);
            filePath = Path.Combine(folder, "recent-projects.json");
        }

        public async Task AddOrPromoteAsync(string projectPath, string? thumbnail = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }

            var current = await ReadAsync(ct).ConfigureAwait(false);
            // The old entry's image is read before the entry is removed, so it survives promotion.
            // Thumbnail instead takes the new argument, which is null when none is passed.
            var image = current.FirstOrDefault(x => string.Equals(x.Path, projectPath, StringComparison.OrdinalIgnoreCase))?.ThumbnailImage;
            current.RemoveAll(x => string.Equals(x.Path, projectPath, StringComparison.OrdinalIgnoreCase));

            current.Insert(0, new RecentProjectEntry
            {
                Path = projectPath,
                LastOpened = DateTimeOffset.Now,
                Thumbnail = thumbnail,
                ThumbnailImage = image
            });

            // With 12 entries, opening a new project makes 13, and the oldest one, now last, is
            // removed.
            if (current.Count > MaxItems)
            {
                current.RemoveRange(MaxItems, current.Count - MaxItems);
            }

            await WriteAsync(current, ct).ConfigureAwait(false);
        }

        public Task ClearAsync(CancellationToken ct = default)
        {
            // An empty JSON array is written; the file itself is kept.
            return WriteAsync([], ct);
        }

        public async Task<IReadOnlyList<RecentProjectEntry>> GetAsync(CancellationToken ct = default)
        {
            var entries = await ReadAsync(ct).ConfigureAwait(false);

            // Tolerates duplicated or hand-edited files. Blank paths are dropped, and the paths
            // C:\P\x.sproj and c:\p\X.sproj fold into the one opened latest. The result is ordered
            // newest first and holds at most 12 entries.
            return entries
                .Where(x => !string.IsNullOrWhiteSpace(x.Path))
                .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(x => x.LastOpened).First())
                .OrderByDescending(x => x.LastOpened)
                .Take(MaxItems)
                .ToList();
        }

        public async Task RemoveAsync(string projectPath, CancellationToken ct = default)
        {
            var current = await ReadAsync(ct).ConfigureAwait(false);
            // The file is rewritten even when no entry matched.
            current.RemoveAll(x => string.Equals(x.Path, projectPath, StringComparison.OrdinalIgnoreCase));
            await WriteAsync(current, ct).ConfigureAwait(false);
        }

        public async Task UpdateThumbnailAsync(string projectPath, string? thumbnailPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }

            var current = await ReadAsync(ct).ConfigureAwait(false);
            // Only the first matching entry is changed.
            var index = current.FindIndex(x => string.Equals(x.Path, projectPath, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                return;
            }

            var existing = current[index];

            // Thumbnail and ThumbnailImage are init-only, so the entry is rebuilt. LastOpened is
            // kept, so the order does not change.
            current[index] = new RecentProjectEntry
            {
                Path = existing.Path,
                LastOpened = existing.LastOpened,
                Thumbnail = existing.Thumbnail,
                ThumbnailImage = thumbnailPath
            };

            await WriteAsync(current, ct).ConfigureAwait(false);
        }

        private async Task<List<RecentProjectEntry>> ReadAsync(CancellationToken ct)
        {
            if (!File.Exists(filePath))
            {
                // A missing file means an empty list; a file holding JSON null also gives an empty
                // list, while malformed JSON throws JsonException.
                return [];
            }

            await using var stream = File.OpenRead(filePath);
            var result = await JsonSerializer.DeserializeAsync<List<RecentProjectEntry>>(stream, JsonOptions, ct);
            return result ?? [];
        }

        // The list is written beside the file and then put in its place, so a write that fails
        // leaves the last list whole.
        private async Task WriteAsync(List<RecentProjectEntry> list, CancellationToken ct)
        {
            var temporaryPath = filePath + ".tmp";
            await using (var stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, list, JsonOptions, ct);
            }

            // Overwriting replaces the previous list with the fully written one.
            File.Move(temporaryPath, filePath, true);
        }
    }
}
