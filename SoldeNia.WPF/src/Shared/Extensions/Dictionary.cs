/*
 * Extension methods for comparing, merging and upserting dictionaries. Compare checks for the same
 * keys with equal values, Union builds a new dictionary from two inputs, and Update and
 * UpdateRange insert or overwrite entries in place.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace SoldeNia.WPF.Shared.Extensions;

static public class Dictionary
{
    public static bool Compare<TKey, TValue>(this Dictionary<TKey, TValue> dict1, Dictionary<TKey, TValue> dict2)
    {
        // The same reference, including both being null, counts as equal.
        if (dict1 == dict2) return true;
        if (dict1 == null || dict2 == null) return false;
        // With equal counts, finding every dict1 key in dict2 means the key sets match; lookups
        // use dict2's own key comparer.
        if (dict1.Count != dict2.Count) return false;

        var valueComparer = EqualityComparer<TValue>.Default;

        foreach (var kvp in dict1)
        {
            TValue value2;
            if (!dict2.TryGetValue(kvp.Key, out value2)) return false;
            if (!valueComparer.Equals(kvp.Value, value2)) return false;
        }

        return true;
    }

    public static IDictionary<T, TK> Union<T, TK>(this IDictionary<T, TK> d1, IDictionary<T, TK> d2, bool overwrite = false)
    {
        // The result uses the default key comparer, not the inputs', and d1 entries go in first.
        // For example, d1 {a:1} with d2 {a:2, b:3} gives {a:1, b:3}, or {a:2, b:3} with overwrite.
        var d = new Dictionary<T, TK>();
        foreach (var kv in d1)
        {
            d.Add(kv.Key, kv.Value);
        }
        foreach (var kv in d2)
        {
            if (d.ContainsKey(kv.Key))
            {
                if (!overwrite)
                    continue;
                d[kv.Key] = kv.Value;
                continue;
            }
            d.Add(kv.Key, kv.Value);
        }
        return d;
    }

    /// <summary>
    /// Adds the key if absent, otherwise replaces its value; existing keys never throw.
    /// </summary>
    public static void Update<T, TK>(this IDictionary<T, TK> dictionary, T key, TK value)
    {
        if (!dictionary.ContainsKey(key))
        {
            dictionary.Add(key, value);
        }
        else
        {
            dictionary[key] = value;
        }
    }

    /// <summary>Merges another dictionary into this one, as UpdateRange does.</summary>
    public static void Add<T, TK>(this IDictionary<T, TK> dictionary, IDictionary<T, TK> other)
        => dictionary.UpdateRange(other);

    public static void UpdateRange<T, TK>(this IDictionary<T, TK> dictionary, IDictionary<T, TK> newDictionary)
    {
        // Values from newDictionary win; keys absent from it are left untouched.
        foreach (var keyvalue in newDictionary)
        {
            if (!dictionary.ContainsKey(keyvalue.Key))
            {
                dictionary.Add(keyvalue.Key, keyvalue.Value);
            }
            else
            {
                dictionary[keyvalue.Key] = keyvalue.Value;
            }
        }
    }
}
