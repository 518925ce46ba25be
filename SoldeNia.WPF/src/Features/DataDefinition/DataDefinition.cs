/*
 * In-memory pattern: a regular expression and a map from zero-based capture index to field name.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

public class DataDefinition
{
    public Dictionary<int, string> Definitions { get; set; } = new();

    public required string Expression { get; set; }
}
