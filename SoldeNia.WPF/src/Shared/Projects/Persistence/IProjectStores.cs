/*
 * Bundles the five per-project stores with an async step that makes sure their backing storage
 * exists.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectStores
{
    IProjectMediaStore Media { get; }
    IProjectDataDefinitionStore DataDefinitions { get; }
    IProjectDataLogStore DataLogs { get; }
    IProjectEventStore Events { get; }
    IProjectInspectionEventStore InspectionEvents { get; }

    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
}
