/*
 * Storage form of one inspection event, linked to its category by CategoryId, with its field names
 * kept as JSON text.
 */
namespace SoldeNia.WPF.Features.Eventing.Models;

public sealed class InspectionEventEntity
{
    public InspectionEventCategoryEntity? Category { get; set; }

    public long CategoryId { get; set; }

    public string FieldsJson { get; set; } = "[]";

    public long Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public int Severity { get; set; }

    public bool TakeStill { get; set; }
}
