/*
 * The model that the migrations above build, which EF compares with ReviewStudioDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace SoldeNia.WPF.Shared.Projects.Persistence.Migrations;

[DbContext(typeof(ReviewStudioDbContext))]
public sealed class ReviewStudioDbContextModelSnapshot : ModelSnapshot
{
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
        const string ns = "SoldeNia.WPF.";
        modelBuilder.Entity(ns + "Features.DataLogging.Persistence.DataLogEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<string>("Data").IsRequired();
            b.Property<DateTime>("TimestampUtc");
            b.HasKey("Id");
            b.ToTable("DataLogs");
        });
        modelBuilder.Entity(ns + "Shared.Projects.Persistence.EventRecordEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<string>("Category").IsRequired();
            b.Property<string>("Data").IsRequired();
            b.Property<string>("EventName").IsRequired();
            b.Property<string>("ProjectPlanItem");
            b.Property<int>("Severity");
            b.Property<DateTime>("TimestampUtc");
            b.HasKey("Id");
            b.ToTable("EventRecords");
        });
        modelBuilder.Entity(ns + "Shared.Projects.Persistence.ImageInfoEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<int>("ChannelNumber");
            b.Property<DateTime>("CreatedUtc");
            b.Property<string>("Path").IsRequired();
            b.HasKey("Id");
            b.ToTable("Images");
        });
        modelBuilder.Entity(ns + "Shared.Projects.Persistence.VideoInfoEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<int>("ChannelNumber");
            b.Property<DateTime>("CreatedUtc");
            b.Property<long>("DurationTicks");
            b.Property<string>("Path").IsRequired();
            b.Property<Guid>("SessionId");
            b.HasKey("Id");
            b.ToTable("Videos");
        });
        modelBuilder.Entity(ns + "Features.Eventing.Models.InspectionEventCategoryEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<string>("Icon").IsRequired();
            b.Property<string>("Name").IsRequired();
            b.HasKey("Id");
            b.ToTable("InspectionEventCategories");
        });
        modelBuilder.Entity(ns + "Features.Eventing.Models.InspectionEventEntity", b =>
        {
            b.Property<long>("Id").ValueGeneratedOnAdd();
            b.Property<long>("CategoryId");
            b.Property<string>("FieldsJson").IsRequired();
            b.Property<string>("Name").IsRequired();
            b.Property<int>("Severity");
            b.Property<bool>("TakeStill");
            b.HasKey("Id");
            b.HasIndex("CategoryId");
            b.ToTable("InspectionEvents");
            b.HasOne(ns + "Features.Eventing.Models.InspectionEventCategoryEntity", "Category")
                .WithMany("InspectionEvents").HasForeignKey("CategoryId").OnDelete(DeleteBehavior.Cascade).IsRequired();
        });
        modelBuilder.Entity(ns + "Features.DataDefinition.DataDefinitionEntity", b =>
        {
            b.Property<int>("Id").ValueGeneratedOnAdd();
            b.Property<string>("Expression").IsRequired();
            b.HasKey("Id");
            b.ToTable("DataDefinitions");
        });
        modelBuilder.Entity(ns + "Features.DataDefinition.DataDefinitionItemEntity", b =>
        {
            b.Property<int>("Id").ValueGeneratedOnAdd();
            b.Property<int>("DataDefinitionEntityId");
            b.Property<int>("Key");
            b.Property<string>("Value").IsRequired();
            b.HasKey("Id");
            b.HasIndex("DataDefinitionEntityId");
            b.ToTable("DataDefinitionItems");
            b.HasOne(ns + "Features.DataDefinition.DataDefinitionEntity", "DataDefinition")
                .WithMany("Definitions").HasForeignKey("DataDefinitionEntityId").OnDelete(DeleteBehavior.Cascade).IsRequired();
        });
    }
}
