/*
 * Produces a thumbnail bitmap asynchronously, which may be null, either by default or for a given
 * video path.
 */
using System.Drawing;

namespace SoldeNia.WPF.Shared.Abstractions;

public interface IThumbnailService
{
    Task<Bitmap?> GetThumbnailAsync();

    Task<Bitmap?> GetThumbnailAsync(string videoPath, CancellationToken ct = default);
}
