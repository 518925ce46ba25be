/*
 * The first schema of a project database, as ReviewStudioDbContext maps it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SoldeNia.WPF.Shared.Projects.Persistence.Migrations;

[DbContext(typeof(ReviewStudioDbContext))]
[Migration(Id)]
public sealed class InitialCreate : Migration
{
    public const string Id = "20250101000000_InitialCreate";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable("DataLogs", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            TimestampUtc = t.Column<DateTime>("TEXT"),
            Data = t.Column<string>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_DataLogs", x => x.Id));

        migrationBuilder.CreateTable("EventRecords", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            Category = t.Column<string>("TEXT"),
            Data = t.Column<string>("TEXT"),
            EventName = t.Column<string>("TEXT"),
            ProjectPlanItem = t.Column<string>("TEXT", nullable: true),
            Severity = t.Column<int>("INTEGER"),
            TimestampUtc = t.Column<DateTime>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_EventRecords", x => x.Id));

        migrationBuilder.CreateTable("Images", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            ChannelNumber = t.Column<int>("INTEGER"),
            CreatedUtc = t.Column<DateTime>("TEXT"),
            Path = t.Column<string>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_Images", x => x.Id));

        migrationBuilder.CreateTable("Videos", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            ChannelNumber = t.Column<int>("INTEGER"),
            CreatedUtc = t.Column<DateTime>("TEXT"),
            DurationTicks = t.Column<long>("INTEGER"),
            Path = t.Column<string>("TEXT"),
            SessionId = t.Column<Guid>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_Videos", x => x.Id));

        migrationBuilder.CreateTable("InspectionEventCategories", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            Icon = t.Column<string>("TEXT"),
            Name = t.Column<string>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_InspectionEventCategories", x => x.Id));

        migrationBuilder.CreateTable("InspectionEvents", t => new
        {
            Id = t.Column<long>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            CategoryId = t.Column<long>("INTEGER"),
            FieldsJson = t.Column<string>("TEXT"),
            Name = t.Column<string>("TEXT"),
            Severity = t.Column<int>("INTEGER"),
            TakeStill = t.Column<bool>("INTEGER")
        }, constraints: t =>
        {
            t.PrimaryKey("PK_InspectionEvents", x => x.Id);
            t.ForeignKey("FK_InspectionEvents_InspectionEventCategories_CategoryId", x => x.CategoryId,
                "InspectionEventCategories", "Id", onDelete: ReferentialAction.Cascade);
        });

        migrationBuilder.CreateTable("DataDefinitions", t => new
        {
            Id = t.Column<int>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            Expression = t.Column<string>("TEXT")
        }, constraints: t => t.PrimaryKey("PK_DataDefinitions", x => x.Id));

        migrationBuilder.CreateTable("DataDefinitionItems", t => new
        {
            Id = t.Column<int>("INTEGER").Annotation("Sqlite:Autoincrement", true),
            DataDefinitionEntityId = t.Column<int>("INTEGER"),
            Key = t.Column<int>("INTEGER"),
            Value = t.Column<string>("TEXT")
        }, constraints: t =>
        {
            t.PrimaryKey("PK_DataDefinitionItems", x => x.Id);
            t.ForeignKey("FK_DataDefinitionItems_DataDefinitions_DataDefinitionEntityId", x => x.DataDefinitionEntityId,
                "DataDefinitions", "Id", onDelete: ReferentialAction.Cascade);
        });

        migrationBuilder.CreateIndex("IX_InspectionEvents_CategoryId", "InspectionEvents", "CategoryId");
        migrationBuilder.CreateIndex("IX_DataDefinitionItems_DataDefinitionEntityId", "DataDefinitionItems", "DataDefinitionEntityId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        foreach (var table in new[] { "DataDefinitionItems", "DataDefinitions", "InspectionEvents", "InspectionEventCategories", "Videos", "Images", "EventRecords", "DataLogs" })
        {
            migrationBuilder.DropTable(table);
        }
    }
}
