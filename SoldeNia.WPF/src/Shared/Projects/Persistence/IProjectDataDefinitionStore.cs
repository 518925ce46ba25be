/*
 * Loads and saves a project's data definitions as a whole list, async and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Features.DataDefinition;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectDataDefinitionStore
{
    Task<IReadOnlyList<DataDefinition>> GetAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the full list of definitions, not a single one.
    /// </summary>
    Task SaveAsync(
        IReadOnlyList<DataDefinition> definitions,
        CancellationToken cancellationToken = default);
}
