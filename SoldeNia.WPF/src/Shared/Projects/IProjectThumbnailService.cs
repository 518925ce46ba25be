using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects;

public interface IProjectThumbnailService
{
    Task<string> GetOrCreateThumbnailAsync(IProject project, CancellationToken ct = default);

    /// <summary>
    /// The videos named in a recent entry's ";"-separated thumbnail value that still exist.
    /// </summary>
    Task<IReadOnlyList<string>> GetVideosAsync(string thumbnail, CancellationToken ct = default);

    /// <summary>
    /// The path of the image beside the project for these videos (made from the last one), or null.
    /// </summary>
    Task<string?> GetOrCreateThumbnailImageAsync(string projectPath, IReadOnlyList<string> videos, CancellationToken ct = default);
}
