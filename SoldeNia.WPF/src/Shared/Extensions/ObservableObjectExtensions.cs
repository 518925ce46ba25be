/*
 * Finds a public property by name through reflection and, when it holds an
 * ObservableCollection<T>, raises PropertyChanged for that property on obj whenever the collection
 * changes; null arguments or an unknown name do nothing.
 */
using GalaSoft.MvvmLight;
using System.Reflection;

namespace SoldeNia.WPF.Shared.Extensions;

public static class ObservableObjectExtensions
{
    public static void NotifyWhenCollectionChanges<T>(this ObservableObject obj, string collectionName)
    {
        if (obj == null || collectionName == null) return;

        Type classType = obj.GetType();
        PropertyInfo? prop = classType.GetProperty(collectionName);
        if (prop == null) return;

        // Only the collection instance read now is watched; one assigned to the property later is
        // not.
        if (prop.PropertyType.IsAssignableFrom(typeof(System.Collections.ObjectModel.ObservableCollection<T>)))
        {
            var observableCollection = prop.GetValue(obj) as System.Collections.ObjectModel.ObservableCollection<T>;
            if (observableCollection != null)
            {
                observableCollection.CollectionChanged += (_, __) => obj.RaisePropertyChanged(prop.Name);
            }
        }
    }
}
