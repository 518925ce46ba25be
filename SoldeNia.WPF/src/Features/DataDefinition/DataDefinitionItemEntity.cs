/*
 * Database row for one Key/Value entry of a DataDefinitionEntity, linked to its parent through
 * DataDefinitionEntityId.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public sealed class DataDefinitionItemEntity
{
    public DataDefinitionEntity DataDefinition { get; set; } = null!;

    public int DataDefinitionEntityId { get; set; }

    public int Id { get; set; }

    public int Key { get; set; }

    public required string Value { get; set; }
}
