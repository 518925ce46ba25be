/*
 * Source of the pattern definitions, which DataDefiningService tries in list order.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public interface IDataDefinitionProvider
{
    IReadOnlyList<DataDefinition> GetDefinitions();
}
