using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectMediaStore
{
    /// <summary>
    /// Insert a new video.
    /// </summary>
    Task AddVideoAsync(
        VideoInfo video,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert a new image.
    /// </summary>
    Task AddImageAsync(
        ImageInfo image,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all videos.
    /// </summary>
    Task<IReadOnlyList<VideoInfo>> GetVideosAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all images.
    /// </summary>
    Task<IReadOnlyList<ImageInfo>> GetImagesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get an image near a timestamp for a specific channel
    /// </summary>
    Task<ImageInfo?> GetImageAtTimeAsync(
        DateTimeOffset dateTimeOffset,
        int channel,
        TimeSpan tolerance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the first image based on the Ids
    /// </summary>
    Task<ImageInfo?> GetFirstImageAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the first video based on the Ids
    /// </summary>
    Task<VideoInfo?> GetFirstVideoAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a video
    /// </summary>
    Task UpdateVideoAsync(
        VideoInfo video,
        CancellationToken cancellationToken = default);
}
