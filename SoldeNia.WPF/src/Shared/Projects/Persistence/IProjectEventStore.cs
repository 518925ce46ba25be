/*
 * Async create, read, update and delete for a project's event records; deletion takes only the
 * record's long id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectEventStore
{
    /// <summary>
    /// Returns an EventRecord, unlike UpdateAsync, which returns nothing.
    /// </summary>
    Task<EventRecord> AddAsync(EventRecord eventRecord, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EventRecord>> GetAllAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(EventRecord eventRecord, CancellationToken cancellationToken = default);
    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
