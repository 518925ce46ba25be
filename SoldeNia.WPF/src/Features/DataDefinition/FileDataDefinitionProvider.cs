/*
 * Loads definitions once, at construction, from two JSON files in the application folder:
 * datadefinitions.json and an optional customdatadefinitions.json. Entries are keyed by their
 * exact expression string. A custom entry therefore replaces a main entry with the same
 * expression, and all other entries from both files are kept.
 */
using System.IO;
using System.Text.Json;

namespace SoldeNia.WPF.Features.DataDefinition;

public sealed class FileDataDefinitionProvider : IDataDefinitionProvider
{
    private readonly IReadOnlyList<DataDefinition> definitions;

    public FileDataDefinitionProvider()
    {
        this.definitions = LoadDefinitions();
    }

    public IReadOnlyList<DataDefinition> GetDefinitions() => definitions;

    private static IReadOnlyList<DataDefinition> LoadDefinitions()
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var mainPath = Path.Combine(baseDirectory, "datadefinitions.json");
        var customPath = Path.Combine(baseDirectory, "customdatadefinitions.json");

        var mergedDefinitions = new Dictionary<string, DataDefinition>(StringComparer.Ordinal);

        // Custom wins on identical expression strings, but both lists are supported.
        foreach (var definition in ReadDefinitions(mainPath, required: true))
        {
            mergedDefinitions[definition.Expression] = definition;
        }

        foreach (var definition in ReadDefinitions(customPath, required: false))
        {
            mergedDefinitions[definition.Expression] = definition;
        }

        return mergedDefinitions.Values.ToList();
    }

    private static IEnumerable<DataDefinition> ReadDefinitions(string path, bool required)
    {
        // A missing required file throws inside the try. The catch turns that, like any read or
        // JSON error, into an empty list, so construction never fails on a file.
        try
        {
            if (!File.Exists(path))
            {
                return required
                    ? throw new FileNotFoundException("Required data definition file was not found: " + path, path)
                    : Array.Empty<DataDefinition>();
            }

            var json = File.ReadAllText(path);
            // A JSON null body deserializes to null and yields an empty list.
            return JsonSerializer.Deserialize<List<DataDefinition>>(json) ?? new List<DataDefinition>();
        }
        catch (Exception)
        {
            return Array.Empty<DataDefinition>();
        }
    }
}
