using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Features.DataLogging;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public interface IProjectDataLogStore
{
    /// <summary>
    /// Insert a new data log entry.
    /// </summary>
    Task AddAsync(
        DataLog log,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all data logs.
    /// </summary>
    Task<IReadOnlyList<DataLog>> GetAllAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all data logs where CreatedAt is between start and end.
    /// </summary>
    Task<IReadOnlyList<DataLog>> GetRangeAsync(
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert multiple data logs efficiently.
    /// </summary>
    Task AddRangeAsync(
        IEnumerable<DataLog> logs,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get data logs at time. Defaults to the nearest seconds time returns a semicolon seperated string of data readings.
    /// </summary>
    Task<string> GetDataAtTimeAsync(
        DateTimeOffset dateTimeOffset,
        TimeSpan tolerance,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get data logs at time. Defaults to the nearest seconds time returns a hashset of data readings.
    /// </summary>
    Task<IEnumerable<string>> GetDistinctDataAtTimeAsync(
        DateTimeOffset dateTimeOffset,
        TimeSpan tolerance,
        CancellationToken cancellationToken = default);
}
