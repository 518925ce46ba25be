/*
 * Async contract for the recent-projects list: read entries, add or promote a project path, remove
 * one, clear all, and change an entry's thumbnail.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects;
public interface IRecentProjectsService
{
    Task<IReadOnlyList<RecentProjectEntry>> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// The thumbnail is optional here and can be set later with UpdateThumbnailAsync.
    /// </summary>
    Task AddOrPromoteAsync(string projectPath, string? thumbnail = null, CancellationToken ct = default);
    Task RemoveAsync(string projectPath, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
    Task UpdateThumbnailAsync(string projectPath, string thumbnailPath, CancellationToken ct = default);
}
