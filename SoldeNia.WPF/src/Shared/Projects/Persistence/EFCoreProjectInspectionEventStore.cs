/*
 * Persists inspection event categories, each with its nested inspection events, in the SQLite
 * database, creating a short-lived context per call. GetCategoriesAsync reads every category with
 * its events and maps them to models, decoding each event's field list from JSON.
 * SaveCategoriesAsync replaces the whole stored set inside one transaction: it deletes all rows,
 * inserts the new graph and commits. It retries the save when SQLite reports the database busy or
 * locked.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectInspectionEventStore : IProjectInspectionEventStore
{
    private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

    /// <summary>
    /// Used both to serialize and to deserialize the field lists. Output is compact, so fields A
    /// and B are stored as ["A","B"].
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = false
    };

    public EfCoreProjectInspectionEventStore(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
    {
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<IReadOnlyList<InspectionEventCategory>> GetCategoriesAsync(
        CancellationToken cancellationToken = default)
    {
        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // A read-only query with no tracking. Include loads each category's events in the same
        // call so that ToModel can map them.
        List<InspectionEventCategoryEntity> entities = await db.InspectionEventCategories
            .AsNoTracking()
            .Include(x => x.InspectionEvents)
            .ToListAsync(cancellationToken);

        return entities.Select(ToModel).ToList();
    }

    public async Task SaveCategoriesAsync(
        IEnumerable<InspectionEventCategory> categories,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(categories);

        List<InspectionEventCategoryEntity> entities = categories.Select(ToEntity).ToList();

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The old categories go only together with the saving of the new ones.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // These bulk deletes run straight against the database inside the transaction. Events are
        // deleted first, so none is left pointing at a removed category.
        await db.InspectionEvents.ExecuteDeleteAsync(cancellationToken);
        await db.InspectionEventCategories.ExecuteDeleteAsync(cancellationToken);

        // An empty input still commits the deletes, which leaves both tables empty.
        if (entities.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        await db.InspectionEventCategories.AddRangeAsync(entities, cancellationToken);

        // There are at most three saves. Codes 5 and 6 are SQLITE_BUSY and SQLITE_LOCKED, and each
        // is followed by a 25 ms wait, so three failures cost about 75 ms before the error is
        // logged and thrown. Leaving without a commit disposes the transaction, which rolls back
        // the deletes.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return;
            }
            catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteEx &&
                (sqliteEx.SqliteErrorCode == 5 || sqliteEx.SqliteErrorCode == 6))
            {
                await Task.Delay(25, cancellationToken);
            }
        }
        EventLogService.WriteEntry($"Database InspectionEventStore.{nameof(SaveCategoriesAsync)}() failed. Database locked.");
        throw new InvalidOperationException("The event categories were not saved: the database stayed locked.");
    }

    private static IReadOnlyList<string> DeserializeFields(string fieldsJson)
    {
        if (string.IsNullOrWhiteSpace(fieldsJson))
        {
            return Array.Empty<string>();
        }

        // A stored JSON null also yields an empty list.
        return JsonSerializer.Deserialize<List<string>>(fieldsJson, JsonSerializerOptions) ?? [];
    }

    private static InspectionEventCategoryEntity ToEntity(InspectionEventCategory category)
    {
        return new InspectionEventCategoryEntity
        {
            Name = category.Name,
            Icon = category.Icon,
            InspectionEvents = [.. category.InspectionEvents.Select(ToEntity)]
        };
    }

    private static InspectionEventEntity ToEntity(InspectionEvent inspectionEvent)
    {
        return new InspectionEventEntity
        {
            Name = inspectionEvent.Name,
            Severity = inspectionEvent.Severity,
            TakeStill = inspectionEvent.TakeStill,
            FieldsJson = JsonSerializer.Serialize<List<string>>([.. inspectionEvent.Fields], JsonSerializerOptions)
        };
    }

    private static InspectionEventCategory ToModel(InspectionEventCategoryEntity entity)
    {
        return new InspectionEventCategory
        {
            Name = entity.Name,
            Icon = entity.Icon,
            InspectionEvents = [.. entity.InspectionEvents
                .OrderBy(x => x.Id)
                .Select(ToModel)]
        };
    }

    private static InspectionEvent ToModel(InspectionEventEntity entity)
    {
        return new InspectionEvent(
            entity.Name,
            entity.Severity,
            DeserializeFields(entity.FieldsJson),
            entity.TakeStill);
    }
}
