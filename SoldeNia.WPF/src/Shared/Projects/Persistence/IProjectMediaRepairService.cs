using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectMediaRepairService
{
    /// <summary>
    /// Probes DurationMs = 0 videos in background and updates the metadata.
    /// </summary>
    Task EnsureVideoDurationsAsync(
        string                 projectDirectory,
        IProjectMediaStore     mediaStore,
        CancellationToken      cancellationToken = default);
}
