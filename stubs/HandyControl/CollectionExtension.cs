/*
 * Stand-in for HandyControl's HandyControl.Tools.Extension: AddRange adds each pair of a dictionary
 * to another.
 */
namespace HandyControl.Tools.Extension;

public static class CollectionExtension
{
    public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target,
        IEnumerable<KeyValuePair<TKey, TValue>> items)
    {
        foreach (var item in items)
        {
            target.Add(item.Key, item.Value);
        }
    }
}
