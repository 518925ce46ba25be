/*
 * The XML settings document: entries of a name, a text value and attributes under a root element
 * (SoldeNia by default), kept in memory and written to the opened file on each change. Values are
 * converted to and from text with their type converters.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SubCXDoc(string root = "SoldeNia") : ISettingsService
{
    private const string Entry = "Entry";
    private const string Key = "Key";
    private readonly object gate = new();
    private XDocument document = new(new XElement(root));
    private string? fileName;

    public void Add(string entry, string? nodeValue = null, Dictionary<string, string>? attributes = null) =>
        Update(entry, nodeValue, attributes, true);

    public XInfo Load(string entry, bool createNewIfDoesntExist = true)
    {
        lock (gate)
        {
            var element = Find(entry);
            if (element is null)
            {
                if (!createNewIfDoesntExist) throw new KeyNotFoundException(entry);
                Add(entry, string.Empty);
                element = Find(entry)!;
            }

            return ToInfo(element);
        }
    }

    public T Load<T>(string entry, bool createNewIfDoesntExist = true) =>
        (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(Load(entry, createNewIfDoesntExist).Value)!;

    /// <summary>
    /// The root name gives every entry; another name gives the entries nested under it (name\...).
    /// </summary>
    public IEnumerable<XInfo> LoadAll(string entry = "SoldeNia")
    {
        lock (gate)
            return document.Root!.Elements(Entry)
                .Where(e => entry == document.Root.Name.LocalName || ((string?)e.Attribute(Key))!.StartsWith(entry + "\\", StringComparison.Ordinal))
                .Select(ToInfo).ToList();
    }

    public void Open(string fileName, bool overwrite = false)
    {
        lock (gate)
        {
            this.fileName = fileName;
            if (!overwrite && File.Exists(fileName))
                document = XDocument.Load(fileName);
            else
                Save();
        }
    }

    public void Remove(string entry)
    {
        lock (gate)
        {
            Find(entry)?.Remove();
            Save();
        }
    }

    public bool TryLoad<T>(string entry, out T value)
    {
        value = default!;
        lock (gate)
        {
            var element = Find(entry);
            if (element is null) return false;
            try
            {
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(element.Value)!;
                return true;
            }
            catch (Exception ex) when (ex is NotSupportedException or FormatException or ArgumentException or InvalidCastException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Without overwrite an entry that exists keeps its value and attributes.
    /// </summary>
    public void Update(string entry, string nodeValue = null, Dictionary<string, string>? attributes = null, bool overwrite = true)
    {
        lock (gate)
        {
            var element = Find(entry);
            if (element is not null && !overwrite) return;
            element?.Remove();
            element = new XElement(Entry, new XAttribute(Key, entry), nodeValue ?? string.Empty);
            foreach (var attribute in attributes ?? [])
                element.SetAttributeValue(attribute.Key, attribute.Value);
            document.Root!.Add(element);
            Save();
        }
    }

    public void Update(string entry, object nodeValue, Dictionary<string, string>? attributes = null, bool overwrite = true) =>
        Update(entry, nodeValue is null ? null : TypeDescriptor.GetConverter(nodeValue).ConvertToString(nodeValue), attributes, overwrite);

    private XElement? Find(string entry) =>
        document.Root!.Elements(Entry).FirstOrDefault(e => (string?)e.Attribute(Key) == entry);

    private void Save()
    {
        if (fileName is not null) document.Save(fileName);
    }

    private static XInfo ToInfo(XElement element) =>
        new((string)element.Attribute(Key)!, element.Value,
            element.Attributes().Where(a => a.Name != Key).ToDictionary(a => a.Name.LocalName, a => a.Value));
}
