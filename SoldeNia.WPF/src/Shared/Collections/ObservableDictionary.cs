/*
 * A dictionary, in the order its keys were added, that tells bound views of each change: an added
 * key, a value set through the indexer, a range added at once.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SoldeNia.WPF.Shared.Collections;

public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> items = [];

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Count => this.items.Count;

    public TValue this[TKey key]
    {
        get => this.items[key];
        set
        {
            if (!this.items.TryGetValue(key, out var old))
            {
                this.Add(key, value);
                return;
            }
            this.items[key] = value;
            var index = this.items.Keys.TakeWhile(k => !EqualityComparer<TKey>.Default.Equals(k, key)).Count();
            this.OnChanged(new(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old), index));
        }
    }

    public void Add(TKey key, TValue value)
    {
        this.items.Add(key, value);
        this.OnChanged(new(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value), this.items.Count - 1));
    }

    public void AddRange(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
    {
        foreach (var pair in pairs)
            this.items.Add(pair.Key, pair.Value);
        this.OnChanged(new(NotifyCollectionChangedAction.Reset));
    }

    public bool ContainsKey(TKey key) => this.items.ContainsKey(key);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => this.items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    private void OnChanged(NotifyCollectionChangedEventArgs e)
    {
        this.PropertyChanged?.Invoke(this, new(nameof(this.Count)));
        this.PropertyChanged?.Invoke(this, new("Item[]"));
        this.CollectionChanged?.Invoke(this, e);
    }
}
