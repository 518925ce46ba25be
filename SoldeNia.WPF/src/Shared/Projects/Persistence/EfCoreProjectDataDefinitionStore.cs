/*
 * Reads and replaces the project's data definitions in the database through Entity Framework Core,
 * turning each stored row and its key/value items into a DataDefinition and back. Each call opens
 * its own context from the factory and disposes it on return, so calls share no state. Saving
 * replaces the whole set: every stored row is marked for removal, the new rows are added, and a
 * single SaveChangesAsync commits both. That commit is retried when SQLite reports error code 5 or
 * 6, its busy and locked codes.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Shared.Projects.Persistence
{
    public sealed class EfCoreProjectDataDefinitionStore : IProjectDataDefinitionStore
    {
        private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

        public EfCoreProjectDataDefinitionStore(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
        {
            this.dbContextFactory = dbContextFactory;
        }

        public async Task<IReadOnlyList<DataDefinition>> GetAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);

            // AsNoTracking suits a read-only copy, and Include loads each row's items in the same
            // query.
            var rows = await db.DataDefinitions
                .AsNoTracking()
                .Include(x => x.Definitions)
                .ToListAsync(cancellationToken);

            var result = new List<DataDefinition>();

            result.AddRange(rows.Select(x => new DataDefinition
            {
                Expression = x.Expression,
                Definitions = x.Definitions.ToDictionary(d => d.Key, d => d.Value)
            }));

            return result;
        }

        public async Task SaveAsync(IReadOnlyList<DataDefinition> definitions, CancellationToken cancellationToken = default)
        {
            const int maxRetries = 3;

            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);

            // Enumerating the set loads every stored row into the context so it can be marked
            // deleted. Nothing leaves the database until SaveChangesAsync, and then it goes
            // together with the inserts.
            db.DataDefinitions.RemoveRange(db.DataDefinitions);

            // The projection is lazy; AddRangeAsync enumerates it once and starts tracking the new
            // entities.
            var rows = definitions.Select(x => new DataDefinitionEntity
            {
                Expression = x.Expression,
                Definitions = x.Definitions
                    .Select(d => new DataDefinitionItemEntity { Key = d.Key, Value = d.Value })
                    .ToList()
            });

            await db.DataDefinitions.AddRangeAsync(rows, cancellationToken);

            // Each retry resubmits the same tracked changes after 25 ms. Three busy or locked
            // errors in a row take about 75 ms and then fall through to the log entry. Any other
            // exception, or a cancellation during the delay, propagates to the caller.
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    await db.SaveChangesAsync(cancellationToken);
                    return;
                }
                catch (DbUpdateException ex) when (ex.InnerException is SqliteException sqliteEx && (sqliteEx.SqliteErrorCode is 5 or 6))
                {
                    await Task.Delay(25, cancellationToken);
                }
            }

            // This is reached only when all three attempts hit the busy or locked case; the method
            // then returns without throwing.
            EventLogService.WriteEntry("Database DataDefinitionsStore.SaveAsync() failed. Database locked.", EventLogEntryType.Information, 1);
        }
    }
}
