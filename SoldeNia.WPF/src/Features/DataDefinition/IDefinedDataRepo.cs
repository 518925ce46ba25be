/*
 * Read side of a defined-field repository: the current name/value pairs and an event for changes
 * to the set of field names.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public interface IDefinedDataRepo
{
    event EventHandler FieldsUpdated;

    IEnumerable<KeyValuePair<string, string>> CombinedData { get; }
}
