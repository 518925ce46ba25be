/*
 * One defined value with its field name and the local time it was recorded; DefinedDataRepo
 * compares that time against its expiry.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public class DefinedDataField
{
    public DefinedDataField(string name, string value, DateTime timestamp)
    {
        Name = name;
        Value = value;
        Timestamp = timestamp;
    }

    public string Name { get; set; }

    public DateTime Timestamp { get; set; }

    public string Value { get; set; }
}
