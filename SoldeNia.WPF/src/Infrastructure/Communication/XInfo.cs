/*
 * Holds one named value together with its string attributes; the two-argument constructor chains
 * to the full one with an empty Name. The attributes dictionary is kept as passed, so later
 * changes made by the caller show through.
 */
namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class XInfo
    {
        public XInfo(string value, Dictionary<string, string> attributes) : this(string.Empty, value, attributes)
        {
        }

        public string Name { get; } = string.Empty;

        public string Value { get; } = string.Empty;

        public XInfo(string name, string value, Dictionary<string, string> attributes)
        {
            Name = name;
            Value = value;
            Attributes = attributes;
        }

        public Dictionary<string, string> Attributes { get; }
    }
}
