/*
 * Raises DataDefined with each name/value map it produces.
 */
namespace SoldeNia.WPF.Shared.DefinedData;

public interface IDataDefinitionParsingService
{
    event EventHandler<Dictionary<string, string>> DataDefined;
}
