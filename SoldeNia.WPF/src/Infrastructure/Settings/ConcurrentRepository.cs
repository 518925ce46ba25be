/*
 * Keeps T objects in memory in a ConcurrentDictionary keyed by an int Id property, which is read
 * and written through reflection. The constructor rejects a T without an int Id. Add keeps the
 * entry's own id unless it is taken, and then uses the lowest free id and writes it back into the
 * entry. Update swaps the stored value for the same id, and Delete removes it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Infrastructure.Settings;

public class ConcurrentRepository<T>
{
    private readonly ConcurrentDictionary<int, T> entries = new();

    public ConcurrentRepository()
    {
        if (!typeof(T).IsProperty("Id"))
            throw new TypeInitializationException(typeof(T).Name, new Exception("Type doesn't contain an id."));
        var idProperty = typeof(T).GetProperty("Id");
        if (idProperty == null) throw new Exception($"Type {typeof(T)} does not contain an Id property.");
        // GetId casts the value to int and SetId assigns an int, so only an int Id works.
        if (idProperty.PropertyType != typeof(int))
            throw new Exception($"Id is wrong type on {typeof(T)}. Must be int.");
    }

    public async Task<T> Add(T entry)
    {
        var id = GetId(entry);
        if (entries.Keys.Contains(id)) id = NextID();

        // An id taken meanwhile by another add gives way to the next free one.
        while (!entries.TryAdd(id, entry)) id = NextID();

        // The entry is given the id it is stored under, which may differ from the one it came
        // with.
        SetId(id, entry);
        return entry;
    }

    public bool ContainsEntry(int id)
    {
        return entries.ContainsKey(id);
    }

    public Task Delete(int id)
    {
        // TryRemove fails only for a missing id, whose delete is then a no-op.
        entries.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public IEnumerable<T> GetEntries()
    {
        return entries.Values;
    }

    public IEnumerable<T> GetEntriesQuery()
    {
        return entries.Values;
    }

    public T GetEntry(int id)
    {
        // An unknown id throws KeyNotFoundException from the indexer.
        return entries[id];
    }

    /// <summary>
    /// Returns the lowest non-negative id not in use, walking the keys in order. With keys 0, 1 and
    /// 3 it returns 2. With 0, 1 and 2 it returns 3. With 1 and 2 it returns 0, and with no keys it
    /// returns 0.
    /// </summary>
    public int NextID()
    {
        var last = 0;
        foreach (var item in entries.OrderBy(a => a.Key))
            if (item.Key != last)
                return last;
            else
                last += 1;
        return last;
    }

    public async Task<T> Update(T entry)
    {
        if (entry == null) throw new ArgumentNullException("entry");
        // The retry below compares against the value read just before, so it repeats only if
        // another writer replaced the entry in between. An id not in the store makes the indexer
        // throw KeyNotFoundException.
        var id = GetId(entry);
        while (!entries.TryUpdate(id, entry, entries[id])) await Task.Delay(10).ConfigureAwait(false);
        return entry;
    }

    private static int GetId(T entry)
    {
        var idProperty = entry.GetProperty("Id");
        if (idProperty != null) return (int)idProperty.GetValue(entry);

        throw new Exception($"Type {typeof(T)} does not contain an Id property.");
    }

    private static void SetId(int id, T entry)
    {
        var idProperty = entry.GetProperty("Id");
        if (idProperty == null) throw new Exception($"Type {typeof(T)} does not contain an Id property.");
        idProperty.SetValue(entry, id);
    }
}
