/*
 * Produces PNG thumbnails stored beside a project file, and turns the recent-projects
 * ';'-separated video list back into file paths. GetOrCreateThumbnailAsync reuses an image named
 * after the project file. Otherwise it opens the project's stores over its database, picks the
 * first video, or else the first image, whose file exists, and saves a thumbnail of it.
 * GetOrCreateThumbnailImageAsync builds the same kind of image from a given video list. A missing
 * folder, database, media file or thumbnail gives null.
 */
using System.IO;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.WPF.Shared.Projects
{
    public class ProjectThumbnailService : IProjectThumbnailService
    {
        private readonly IProjectStoresFactory projectStoresFactory;

        private readonly IThumbnailService thumbnailService;

        public ProjectThumbnailService(IThumbnailService thumbnailService, IProjectStoresFactory projectStoresFactory)
        {
            this.thumbnailService = thumbnailService ?? throw new ArgumentNullException(nameof(thumbnailService));
            this.projectStoresFactory = projectStoresFactory ?? throw new ArgumentNullException(nameof(projectStoresFactory));
        }

        public async Task<string?> GetOrCreateThumbnailAsync(IProject project, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(project);

            var projectDirectory = Path.GetDirectoryName(project.ProjectFilePath);
            if (string.IsNullOrWhiteSpace(projectDirectory))
            {
                return null;
            }

            // C:\P\project.sproj gives C:\P\project.png. An existing image is returned as it is
            // and never refreshed here.
            var thumbnailPath = Path.Combine(projectDirectory, Path.GetFileNameWithoutExtension(project.ProjectFilePath) + ".png");
            if (File.Exists(thumbnailPath))
            {
                return thumbnailPath;
            }

            var dbFile = Path.Combine(projectDirectory, project.DatabaseFileName);

            // The database file must already exist before stores are opened over it for a
            // thumbnail.
            if (!File.Exists(dbFile))
            {
                return null;
            }

            var stores = await projectStoresFactory.CreateAsync(dbFile);

            var mediaPath = await GetRepresentativeMediaPathAsync(stores, projectDirectory, ct);
            if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
            {
                return null;
            }

            var thumb = await thumbnailService.GetThumbnailAsync(mediaPath, ct).ConfigureAwait(false);
            if (thumb is null)
            {
                return null;
            }

            thumb.Save(thumbnailPath);
            return thumbnailPath;
        }

        /// <summary>
        /// " C:\P\a.mp4; ;C:\P\b.mp4" is trimmed, the empty entry is dropped, and then each path
        /// whose file no longer exists is dropped. A null string gives an empty list. The work is
        /// synchronous and wrapped in a completed task.
        /// </summary>
        public Task<IReadOnlyList<string>> GetVideosAsync(string thumbnail, CancellationToken ct = default)
        {
            IReadOnlyList<string> videos = (thumbnail ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(File.Exists)
                .ToList();
            return Task.FromResult(videos);
        }

        public async Task<string?> GetOrCreateThumbnailImageAsync(string projectPath, IReadOnlyList<string> videos, CancellationToken ct = default)
        {
            var projectDirectory = Path.GetDirectoryName(projectPath);
            if (string.IsNullOrWhiteSpace(projectDirectory) || videos.Count == 0)
            {
                return null;
            }

            // The first video's image is named as GetOrCreateThumbnailAsync names it; each further video adds its name.
            var name = Path.GetFileNameWithoutExtension(projectPath) + string.Concat(videos.Skip(1).Select(v => "-" + Path.GetFileNameWithoutExtension(v)));
            // Project C:\P\project.sproj with videos a, b and c gives C:\P\project-b-c.png. A
            // single video gives project.png, the same name GetOrCreateThumbnailAsync uses, so
            // each method can reuse the other's image.
            var thumbnailPath = Path.Combine(projectDirectory, name + ".png");
            if (File.Exists(thumbnailPath))
            {
                return thumbnailPath;
            }

            // The image comes from the last video in the list, although the name is built from the
            // project and the later videos.
            var thumb = await thumbnailService.GetThumbnailAsync(videos[^1], ct).ConfigureAwait(false);
            if (thumb is null)
            {
                return null;
            }

            thumb.Save(thumbnailPath);
            return thumbnailPath;
        }

        /// <summary>
        /// A video wins over an image, and a recorded path whose file is gone falls through to the
        /// next choice. With neither, the result is null.
        /// </summary>
        private static async Task<string?> GetRepresentativeMediaPathAsync(IProjectStores repository, string projectDirectory, CancellationToken cancellationToken)
        {
            var firstVideo = await repository.Media.GetFirstVideoAsync(cancellationToken);
            var video = ResolveProjectRelativePath(projectDirectory, firstVideo?.Path);
            if (!string.IsNullOrWhiteSpace(video) && File.Exists(video))
            {
                return video;
            }

            var firstImage = await repository.Media.GetFirstImageAsync(cancellationToken);
            var image = ResolveProjectRelativePath(projectDirectory, firstImage?.Path);
            if (!string.IsNullOrWhiteSpace(image) && File.Exists(image))
            {
                return image;
            }

            return null;
        }

        /// <summary>
        /// A rooted path is kept, a relative one is joined to the project folder, and a null or
        /// blank path gives null.
        /// </summary>
        private static string? ResolveProjectRelativePath(string projectDirectory, string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return Path.IsPathRooted(path)
                ? path
                : Path.Combine(projectDirectory, path);
        }
    }
}
