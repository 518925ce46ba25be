/*
 * Map from field name to DefinedDataField, built from a name/value map with one shared timestamp
 * that defaults to local now. GetData flattens it back to names and values.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public class DefinedDataDictionary : Dictionary<string, DefinedDataField>
{
    public DefinedDataDictionary(Dictionary<string, string> data)
        : this(data, DateTime.Now)
    { }

    public DefinedDataDictionary(Dictionary<string, string> data, DateTime timestamp)
    {
        foreach (var item in data)
        {
            Add(item.Key, new DefinedDataField(item.Key, item.Value, timestamp));
        }
    }

    public Dictionary<string, string> GetData()
    {
        return this.ToDictionary(k => k.Key, v => v.Value.Value);
    }
}
