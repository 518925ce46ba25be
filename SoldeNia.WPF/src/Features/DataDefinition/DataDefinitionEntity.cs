/*
 * Database row for one pattern definition: an expression and its child Key/Value items.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public sealed class DataDefinitionEntity
{
    public int Id { get; set; }

    public required string Expression { get; set; }

    public List<DataDefinitionItemEntity> Definitions { get; set; } = new();
}
