/*
 * The project's SQLite database: data logs, event records, images, videos, event categories with
 * their events, and data definitions with their items.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging.Persistence;
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class ReviewStudioDbContext(DbContextOptions<ReviewStudioDbContext> options) : DbContext(options)
{
    public DbSet<DataLogEntity> DataLogs => Set<DataLogEntity>();
    public DbSet<DataDefinitionEntity> DataDefinitions => Set<DataDefinitionEntity>();
    public DbSet<EventRecordEntity> EventRecords => Set<EventRecordEntity>();
    public DbSet<ImageInfoEntity> Images => Set<ImageInfoEntity>();
    public DbSet<InspectionEventCategoryEntity> InspectionEventCategories => Set<InspectionEventCategoryEntity>();
    public DbSet<InspectionEventEntity> InspectionEvents => Set<InspectionEventEntity>();
    public DbSet<VideoInfoEntity> Videos => Set<VideoInfoEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DataLogEntity>().ToTable("DataLogs");
        modelBuilder.Entity<EventRecordEntity>().ToTable("EventRecords");
        modelBuilder.Entity<ImageInfoEntity>().ToTable("Images");
        modelBuilder.Entity<VideoInfoEntity>().ToTable("Videos");
        modelBuilder.Entity<InspectionEventCategoryEntity>().ToTable("InspectionEventCategories")
            .HasMany(x => x.InspectionEvents).WithOne(x => x.Category).HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<InspectionEventEntity>().ToTable("InspectionEvents");
        modelBuilder.Entity<DataDefinitionEntity>().ToTable("DataDefinitions")
            .HasMany(x => x.Definitions).WithOne(x => x.DataDefinition).HasForeignKey(x => x.DataDefinitionEntityId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<DataDefinitionItemEntity>().ToTable("DataDefinitionItems");
    }
}
