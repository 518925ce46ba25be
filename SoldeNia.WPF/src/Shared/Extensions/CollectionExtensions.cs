/*
 * Extension methods for collections: AddRange adds several items, MakeEqualTo brings a list to the
 * items and order of another with the fewest changes (so bound views keep their items), and
 * MakeEqualToSorted does the same in the order of a key.
 */
using System.Collections.ObjectModel;

namespace SoldeNia.WPF.Shared.Extensions;

public static class CollectionExtensions
{
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToList())
            collection.Add(item);
    }

    public static void MakeEqualTo<T>(this IList<T> target, IEnumerable<T> source)
    {
        var items = source.ToList();

        for (int i = target.Count - 1; i >= 0; i--)
            if (!items.Contains(target[i]))
                target.RemoveAt(i);

        for (int i = 0; i < items.Count; i++)
        {
            if (i < target.Count && Equals(target[i], items[i]))
                continue;

            int found = -1;
            for (int j = i + 1; j < target.Count && found < 0; j++)
                if (Equals(target[j], items[i]))
                    found = j;

            if (found < 0)
                target.Insert(i, items[i]);
            else if (target is ObservableCollection<T> observable)
                observable.Move(found, i);
            else
            {
                target.RemoveAt(found);
                target.Insert(i, items[i]);
            }
        }

        while (target.Count > items.Count)
            target.RemoveAt(target.Count - 1);
    }

    public static void MakeEqualToSorted<T, TKey>(this IList<T> target, IEnumerable<T> source, Func<T, TKey> keySelector)
        => target.MakeEqualTo(source.OrderBy(keySelector));
}
