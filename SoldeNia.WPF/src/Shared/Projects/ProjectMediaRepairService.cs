/*
 * Fills in missing durations for a project's videos. Each stored video whose duration is zero or
 * negative has its path resolved against the project folder and its length read from the file, and
 * its record is updated in the media store. Videos whose file is missing, or whose length cannot
 * be read, are left unchanged.
 */
using System.IO;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Media;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.WPF.Shared.Projects
{
    public sealed class ProjectMediaRepairService : IProjectMediaRepairService
    {
        private readonly IVideoMetadataService videoMetadataService;

        public ProjectMediaRepairService(IVideoMetadataService videoMetadataService)
        {
            this.videoMetadataService = videoMetadataService ?? throw new ArgumentNullException(nameof(videoMetadataService));
        }

        public async Task EnsureVideoDurationsAsync(
            string projectDirectory,
            IProjectMediaStore mediaStore,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(projectDirectory);
            ArgumentNullException.ThrowIfNull(mediaStore);

            var videos = await mediaStore.GetVideosAsync(cancellationToken);

            // The filter runs over the list fetched once above; updates go through the store one
            // video at a time.
            foreach (var video in videos.Where(NeedsDurationRepair))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var absolutePath = ResolveProjectRelativePath(projectDirectory, video.Path);

                if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
                {
                    continue;
                }

                var duration = await videoMetadataService.GetDurationAsync(absolutePath, cancellationToken).ConfigureAwait(false);

                // A null or non-positive result leaves the record alone, so it still qualifies for
                // repair on a later run.
                if (duration == null || duration <= TimeSpan.Zero)
                {
                    continue;
                }

                video.Duration = duration.Value;
                await mediaStore.UpdateVideoAsync(video, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool NeedsDurationRepair(VideoInfo video)
        {
            return video.Duration <= TimeSpan.Zero;
        }

        /// <summary>
        /// clips\a.mp4 in C:\P becomes C:\P\clips\a.mp4, and a rooted path is returned unchanged. A
        /// null or blank path gives null, which the caller skips.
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
