/*
 * Persists timestamped data log strings through EF Core and reads them back by time, using one
 * short-lived context per call from the injected factory. Writes pass through a process-wide
 * semaphore, so only one add runs at a time across every instance. Each save is retried up to
 * three times when SQLite reports error code 5 or 6; after the third failure the method writes an
 * event log entry and returns without throwing. Reads use untracked queries filtered on the stored
 * UTC timestamp, and the time-lookup methods pick the closest rows in memory after the database
 * query.
 */
using System.Diagnostics;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.DataLogging.Persistence;
using SoldeNia.WPF.Shared.EventLogs;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
namespace SoldeNia.WPF.Shared.Projects.Persistence;
public sealed class EfCoreProjectDataLogStore : IProjectDataLogStore
{
    /// <summary>
    /// Static, so it is shared by every store instance in the process, and its count of one admits
    /// a single writer; each successful WaitAsync is matched by the Release in a finally block, so
    /// a throwing save cannot leave it held.
    /// </summary>
    private static readonly SemaphoreSlim WriteLock = new(1, 1);
    private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

    public EfCoreProjectDataLogStore(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task AddAsync(DataLog log, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(log);
        // The wait sits before the try, so a cancelled wait, which never acquires the semaphore,
        // does not reach the Release.
        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            // The entity is added once, before the loop; a failed save leaves it in the change
            // tracker as Added, so each retry resends the same insert.
            db.DataLogs.Add(ToEntity(log));
            // Three attempts with a 25 ms pause after each failure, so at most about 75 ms of
            // waiting; other exceptions, and a cancellation during the delay, leave the method at
            // once.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                                                   (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
                {
                    await Task.Delay(25, cancellationToken);
                }
            }
            // Reached only when all three saves hit code 5 or 6; the log entry is then dropped and
            // the caller sees normal completion.
            EventLogService.WriteEntry($"Database DataLogStore.{nameof(AddAsync)}({log.Data}) failed. Database locked.", EventLogEntryType.Information, 1);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task AddRangeAsync(IEnumerable<DataLog> logs, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(logs);

        // The list is built before the lock is taken, so the semaphore is held only for database
        // work; an empty input returns without taking the lock or creating a context.
        var entities = logs.Select(ToEntity).ToList();
        if (entities.Count == 0)
        {
            return;
        }

        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            await db.DataLogs.AddRangeAsync(entities, cancellationToken);
            // The whole batch goes in one SaveChangesAsync, so each retry resends every entity.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                                                   (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
                {
                    await Task.Delay(25, cancellationToken);
                }
            }
            EventLogService.WriteEntry("Database DataLogStore.AddRangeAsync() failed. Database locked.", EventLogEntryType.Information, 1);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    public async Task<IReadOnlyList<DataLog>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Untracked because rows are only mapped to models; sorted oldest first.
        List<DataLogEntity> entities = await db.DataLogs
            .AsNoTracking()
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);
        return entities.Select(ToModel).ToList();
    }

    /// <summary>
    /// Gets data at a time using stored UtcDateTime, comparing against the target time for the difference in time.
    /// </summary>
    public async Task<string?> GetDataAtTimeAsync(DateTimeOffset dateTimeOffset, TimeSpan tolerance, CancellationToken cancellationToken = default)
    {
        // The window is inclusive at both ends: a target of 10:00:00 with a tolerance of 2 s reads
        // rows from 09:59:58 to 10:00:02. A negative tolerance puts the start after the end, so no
        // rows match and the result is null.
        var startUtc = dateTimeOffset.UtcDateTime.Add(-tolerance);
        var endUtc = dateTimeOffset.UtcDateTime.Add(tolerance);
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.DataLogs
            .AsNoTracking()
            .Where(x => x.TimestampUtc >= startUtc && x.TimestampUtc <= endUtc)
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        // OrderBy is a stable sort and the list is already oldest first, so on a tie the earlier
        // row wins: with rows at 09:59:59 and 10:00:01 around a 10:00:00 target, both 1 s away,
        // the data from 09:59:59 is returned.
        var closestEntity = entities
            .OrderBy(x => Math.Abs((x.TimestampUtc - dateTimeOffset.UtcDateTime).Ticks))
            .FirstOrDefault();

        return closestEntity?.Data;
    }

    /// <summary>
    /// Gets distinct data per sensor within the tolerance, ordered by time difference from the search time.
    /// For each sensor only the entry closest to the search time is kept.
    /// </summary>
     public async Task<IEnumerable<string>> GetDistinctDataAtTimeAsync(DateTimeOffset dateTimeOffset, TimeSpan tolerance, CancellationToken cancellationToken = default)
    {
        var startUtc = dateTimeOffset.UtcDateTime.Add(-tolerance);
        var endUtc = dateTimeOffset.UtcDateTime.Add(tolerance);
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entities = await db.DataLogs
            .AsNoTracking()
            .Where(x => x.TimestampUtc >= startUtc && x.TimestampUtc <= endUtc)
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        // Sorting by absolute distance means the first row met for each sensor name is its closest
        // one, with the earlier row winning ties.
        var orderedEntities = entities
            .OrderBy(x => Math.Abs((x.TimestampUtc - dateTimeOffset.UtcDateTime).Ticks));

        // Don't collect duplicates based on the sensor name which comes in the data and in the current ordering.
        var distinctDataBySensor = new Dictionary<string, string>();
        
        foreach (var entity in orderedEntities)
        {
            // All rows whose data has no sensor token map to the empty-string key, so only the
            // closest of them is kept.
            var sensorName = ParseTimingSensorName(entity.Data);
            if (!distinctDataBySensor.ContainsKey(sensorName))
            {
                distinctDataBySensor.Add(sensorName, entity.Data);
            }
        }

        return distinctDataBySensor.Select(d => d.Value);
    }

    public async Task<IReadOnlyList<DataLog>> GetRangeAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default)
    {
        // Both bounds are converted to UTC to match the stored column, and rows on either bound
        // are included.
        DateTime startUtc = start.UtcDateTime;
        DateTime endUtc = end.UtcDateTime;

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        List<DataLogEntity> entities = await db.DataLogs
            .AsNoTracking()
            .Where(x => x.TimestampUtc >= startUtc && x.TimestampUtc <= endUtc)
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    /// <summary>
    /// Parses the sensor name from tabular timing data where the sensor name is the first token after the separator.</summary>
    internal static string ParseTimingSensorName(string data)
    {
        // Captures a '$' plus every character up to the next comma, keeping the '$': for
        // "$T1,12.5" the result is "$T1". The first such match anywhere in the string is used, not
        // only one at its start.
        var match = Regex.Match(data, @"(\$[^,]+),");
        if (!match.Success)
        {
            return string.Empty;
        }
        return match.Groups[1].Value;
    }
    /// <summary>
    /// Only the UTC instant is stored, so the original offset is lost.
    /// </summary>
    private static DataLogEntity ToEntity(DataLog log)
    {
        return new DataLogEntity
        {
            Data = log.Data,
            TimestampUtc = log.Timestamp.UtcDateTime
        };
    }

    private static DataLog ToModel(DataLogEntity entity)
    {
        // SpecifyKind marks the value read back as UTC, so the DateTimeOffset constructor gives a
        // zero offset instead of the machine's local one.
        return new DataLog(new DateTimeOffset(DateTime.SpecifyKind(entity.TimestampUtc, DateTimeKind.Utc)), entity.Data);
    }
}
