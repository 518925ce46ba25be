/*
 * Collects vector icon geometries from the running application's merged resource dictionaries
 * whose source contains "Graphics", keyed by resource name and skipping a fixed exclusion list.
 * Only PathGeometry, CombinedGeometry and GeometryGroup values are kept, and GetAllPathGeometry
 * narrows the result to PathGeometry. Construction reads Application.Current, so it needs a
 * running WPF application.
 */
using SoldeNia.WPF.Shared.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.Graphics;

public class IconProvider
{
    /// <summary>
    /// Filled once by the constructor; keys are the resource keys converted to strings.
    /// </summary>
    public Dictionary<string, Geometry> Icons { get; } = new();

    public IconProvider()
    {
        // Exclude the icons in the list
        List<string> exclusions = new() { "CloseSmall", "Minimize", "Maximize", "Log", 
            "PriorityGrid", "SyncGrid" };

        // Gets all geometry resources containing the word "Graphics"
        foreach (ResourceDictionary resourceDictionary in Application.Current.Resources.MergedDictionaries)
        {
            // Dictionaries with no Source are skipped. The match is case-sensitive, so a source
            // containing only "graphics" is not read.
            if (resourceDictionary.Source?.ToString().Contains("Graphics") ?? false)
            {
                foreach (System.Collections.DictionaryEntry resource in 
                    resourceDictionary)
                {
                    // The exclusion check compares the key object with strings, so only string
                    // keys can ever be excluded.
                    if (resource.Key != null && resource.Value != null 
                        && ((IEnumerable<object>)exclusions).Contains(resource.Key) == false)
                    {
                        var name = resource.Key.ToString() ?? string.Empty;

                        if (resource.Value is PathGeometry pathGeometry)
                        {
                            // Add throws on a repeated name, so two Graphics dictionaries defining
                            // the same key make the constructor fail.
                            Icons.Add(name, pathGeometry);
                        }

                        if (resource.Value is CombinedGeometry combinedGeometry)
                        {
                            Icons.Add(name, combinedGeometry);
                        }

                        if (resource.Value is GeometryGroup geometryGroup)
                        {
                            Icons.Add(name, geometryGroup);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary> 
    /// Gets all PathGeometry icons loaded
    /// </summary>
    public Dictionary<string, PathGeometry> GetAllPathGeometry()
    {
        // Builds a new dictionary on every call, so changing it does not affect Icons, although
        // the geometry objects themselves are shared.
        return Icons
            .Where(g => g.Value is PathGeometry)
            .Select(g => new KeyValuePair<string, PathGeometry>(g.Key, (PathGeometry)g.Value))
            .ToDictionary(g => g.Key, g => g.Value);
    }
}
