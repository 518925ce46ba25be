/*
 * Turns raw text readings into field-name to value maps by matching each reading against the
 * definitions from an IDataDefinitionProvider. The string overload stops at the first matching
 * definition. The sequence overload runs it for each item and merges the results.
 */
using SoldeNia.WPF.Shared.Extensions;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.DataDefinition;

public class DataDefiningService(IDataDefinitionProvider dataDefinitionProvider)
{
    public Dictionary<string, string> DefineData(IEnumerable<string> data)
    {
        var allDefinedData = data.Select(item => DefineData(item));

        if (allDefinedData.Count() == 1)
        {
            return allDefinedData.First();
        }

        var combinedData = new Dictionary<string, string>();
        foreach (var definedData in allDefinedData)
        {
            combinedData = combinedData.Union(definedData, false).ToDictionary();
        }

        return combinedData;
    }

    public Dictionary<string, string> DefineData(string data)
    {
        var returnDictionary = new Dictionary<string, string>();

        var dataDefinitions = dataDefinitionProvider.GetDefinitions();

        foreach (var dataDefinition in dataDefinitions)
        {
            var regexMatch = Regex.Match(data, dataDefinition.Expression);

            if (regexMatch.Success)
            {
                for (var i = 1; i < regexMatch.Groups.Count; i++)
                {
                    // Group 0 is the whole match, so capture group i maps to definition key i - 1.
                    // For example, group 1 takes the field name under key 0, and any group without
                    // a key is skipped.
                    if (dataDefinition.Definitions.ContainsKey(i - 1))
                    {
                        var liveDataField = dataDefinition.Definitions[i - 1];

                        returnDictionary.Update(liveDataField, regexMatch.Groups[i].Value);
                    }
                }

                break; // Short-circuit compare & break upon match.
            }
        }

        return returnDictionary;
    }
}
