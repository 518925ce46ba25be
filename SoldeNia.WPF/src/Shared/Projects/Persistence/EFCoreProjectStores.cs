/*
 * Bundles the five project stores over one shared SQLite context factory and brings the database
 * schema up to date. EnsureCreatedAsync runs on the thread pool. It first calls
 * ReviewStudioMigrationHistory.EnsureOwnedHistoryTableAsync and then applies migrations only when
 * some are pending.
 */
using Microsoft.EntityFrameworkCore;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EfCoreProjectStores : IProjectStores
{
    private readonly IDbContextFactory<ReviewStudioDbContext> dbContextFactory;

    public EfCoreProjectStores(IDbContextFactory<ReviewStudioDbContext> dbContextFactory)
    {
        // Every store gets the same factory, so all of them work on the same database.
        this.dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        DataLogs = new EfCoreProjectDataLogStore(dbContextFactory);
        Events = new EfCoreProjectEventStore(dbContextFactory);
        Media = new EfCoreProjectMediaStore(dbContextFactory);
        InspectionEvents = new EfCoreProjectInspectionEventStore(dbContextFactory);
        DataDefinitions = new EfCoreProjectDataDefinitionStore(dbContextFactory);
    }

    public IProjectDataDefinitionStore DataDefinitions { get; }
    public IProjectDataLogStore DataLogs { get; }
    public IProjectEventStore Events { get; }
    public IProjectInspectionEventStore InspectionEvents { get; }
    public IProjectMediaStore Media { get; }

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        // Task.Run moves the migration work off the calling thread. The token cancels the work
        // before it starts and is also passed through to each call.
        await Task.Run(async () =>
        {
            await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            await ReviewStudioMigrationHistory.EnsureOwnedHistoryTableAsync(db, cancellationToken);
            var pendingMigrations = await db.Database.GetPendingMigrationsAsync(cancellationToken);
            // Skips MigrateAsync when the database already has every migration applied.
            if (pendingMigrations.ToList().Count > 0)
            {
                await db.Database.MigrateAsync(cancellationToken);
            }
        }, cancellationToken).ConfigureAwait(false);
    }
}
