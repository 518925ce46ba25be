/*
 * Prepares the project's migration history table before migrating: it is created when missing, and
 * a database whose tables were made without migrations gets the initial migration marked as applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SoldeNia.WPF.Shared.Projects.Persistence.Migrations;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public static class ReviewStudioMigrationHistory
{
    public static async Task EnsureOwnedHistoryTableAsync(ReviewStudioDbContext db, CancellationToken cancellationToken)
    {
        var history = db.GetService<IHistoryRepository>();
        await db.Database.ExecuteSqlRawAsync(history.GetCreateIfNotExistsScript(), cancellationToken);

        if ((await history.GetAppliedMigrationsAsync(cancellationToken)).Count > 0)
        {
            return;
        }

        var tables = await db.Database
            .SqlQuery<int>($"SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = {"EventRecords"}")
            .SingleAsync(cancellationToken);
        if (tables > 0)
        {
            await db.Database.ExecuteSqlRawAsync(
                history.GetInsertScript(new HistoryRow(InitialCreate.Id, ProductInfo.GetVersion())), cancellationToken);
        }
    }
}
