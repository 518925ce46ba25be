/*
 * Reads and saves a project's inspection event categories; the project context exposes this store
 * as EventDefinitions and the stores bundle as InspectionEvents.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectInspectionEventStore
{
    Task<IReadOnlyList<InspectionEventCategory>> GetCategoriesAsync(
        CancellationToken cancellationToken = default);

    Task SaveCategoriesAsync(
        IEnumerable<InspectionEventCategory> categories,
        CancellationToken cancellationToken = default);
}
