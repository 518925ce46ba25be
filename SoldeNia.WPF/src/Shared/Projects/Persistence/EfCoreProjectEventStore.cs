/*
 * Stores event records through EF Core, creating a fresh context from the injected factory for
 * each call. Adds and updates retry SaveChangesAsync up to three times, 25 ms apart, when SQLite
 * reports error code 5 or 6, and no semaphore serializes these writes. AddAsync throws when every
 * attempt fails and otherwise copies the key assigned on save back onto the caller's record,
 * whereas UpdateAsync logs to the event log and returns. Reads are untracked and ordered by UTC
 * timestamp.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

/// <summary>
/// Provides EF Core-based persistence for project event records with support for adding, querying, updating, and
/// deleting events asynchronously.
/// </summary>
/// <remarks>EfCoreProjectEventStore uses an IDbContextFactory to create a DbContext instance for each operation.
/// All methods in this class are asynchronous and support cancellation via a CancellationToken.</remarks>
public sealed class EfCoreProjectEventStore : IProjectEventStore
{
    private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

    public EfCoreProjectEventStore(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<EventRecord> AddAsync(EventRecord eventRecord, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventRecord);
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        var entity = ToEntity(eventRecord);
        db.EventRecords.Add(entity);
        // The loop breaks rather than returning, so the key check below runs after both success
        // and exhausted retries; cancellation and any other exception leave the method directly.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                await db.SaveChangesAsync(cancellationToken);
                break;
            }
            catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx &&
                                               (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
            {
                await Task.Delay(25, cancellationToken);
            }
        }

        // A saved record has its key; without one the database stayed locked through every attempt.
        if (entity.Id == 0)
        {
            throw new InvalidOperationException("The event record was not saved: the database stayed locked.");
        }

        // The same instance is changed and returned, so every holder of that record sees the new
        // Id.
        eventRecord.Id = entity.Id;
        return eventRecord;
    }

    public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        // An id of zero or below cannot belong to a saved record, so no context is created for it.
        if (id <= 0)
        {
            return;
        }

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // ExecuteDeleteAsync sends one DELETE statement without loading the row; an id that
        // matches nothing deletes zero rows and does not throw, and no retry is applied here.
        await db.EventRecords
            .Where(x => x.Id == id)
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<EventRecord>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Untracked and sorted oldest first, as in the data log store.
        List<EventRecordEntity> entities = await db.EventRecords
            .AsNoTracking()
            .OrderBy(x => x.TimestampUtc)
            .ToListAsync(cancellationToken);
        return entities.Select(ToModel).ToList();
    }

    public async Task UpdateAsync(EventRecord eventRecord, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventRecord);
        if (eventRecord.Id <= 0)
        {
            throw new InvalidOperationException("Cannot update an event record that has not been persisted.");
        }

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Loaded with tracking, so the assignments below are detected as changes and saved as an
        // update.
        var entity = await db.EventRecords.FirstOrDefaultAsync(x => x.Id == eventRecord.Id, cancellationToken);
        if (entity is null)
        {
            throw new InvalidOperationException($"Event record with id {eventRecord.Id} was not found.");
        }

        // Every field except Id is overwritten from the model, so the caller must pass the whole
        // record, not only the fields that changed.
        entity.TimestampUtc = eventRecord.Timestamp.UtcDateTime;
        entity.Category = eventRecord.Category;
        entity.EventName = eventRecord.EventName;
        entity.Severity = eventRecord.Severity;
        entity.Data = eventRecord.Data;
        entity.ProjectPlanItem = eventRecord.ProjectPlanItem;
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
        // Unlike AddAsync, a save that stays blocked through all three attempts is logged here and
        // the method returns normally.
        EventLogService.WriteEntry("Database EventStore.UpdateAsync() failed. Database locked.", EventLogEntryType.Information, 1);
    }

    /// <summary>
    /// The timestamp is reduced to its UTC DateTime, dropping the original offset.
    /// </summary>
    private static EventRecordEntity ToEntity(EventRecord eventRecord)
    {
        return new EventRecordEntity
        {
            Category = eventRecord.Category,
            Data = eventRecord.Data,
            EventName = eventRecord.EventName,
            Id = eventRecord.Id,
            Severity = eventRecord.Severity,
            TimestampUtc = eventRecord.Timestamp.UtcDateTime,
            ProjectPlanItem = eventRecord.ProjectPlanItem
        };
    }

    private static EventRecord ToModel(EventRecordEntity entity)
    {
        // Id is set in an initializer because the constructor takes only the other six values; the
        // timestamp is marked as UTC so it gets a zero offset.
        return new EventRecord(
            new DateTimeOffset(DateTime.SpecifyKind(entity.TimestampUtc, DateTimeKind.Utc)),
            entity.Category,
            entity.EventName,
            entity.Severity,
            entity.Data,
            entity.ProjectPlanItem)
        {
            Id = entity.Id
        };
    }
}
