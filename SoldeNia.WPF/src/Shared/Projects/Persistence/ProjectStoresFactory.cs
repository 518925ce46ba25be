/*
 * Builds project stores for one SQLite file. A private service collection registers a singleton
 * context factory, which is resolved, used to create and dispose one context, and handed to
 * EfCoreProjectStores. No migrations run here; EnsureCreatedAsync on the result applies them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class ProjectStoresFactory : IProjectStoresFactory
{
    public async Task<IProjectStores> CreateAsync(
        string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        var services = new ServiceCollection();

        services.AddDbContextFactory<ReviewStudioDbContext>(options =>
            options.UseSqlite(
                "Data Source=" + databasePath + ";Pooling=False",
                sqlite =>
                {
                    sqlite.MigrationsAssembly(typeof(ReviewStudioDbContext).Assembly.FullName);
                    sqlite.MigrationsHistoryTable("__ReviewStudioMigrationsHistory");
                }),
            lifetime: ServiceLifetime.Singleton);

        ServiceProvider sp = services.BuildServiceProvider();

        IDbContextFactory<ReviewStudioDbContext> dbContextFactory =
            sp.GetRequiredService<IDbContextFactory<ReviewStudioDbContext>>();

        await using ReviewStudioDbContext db = await dbContextFactory.CreateDbContextAsync();

        return new EfCoreProjectStores(dbContextFactory);
    }
}
