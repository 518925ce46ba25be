/*
 * Provides an attached property that mirrors a ListBox's selection into a bound IList. Setting the
 * property hooks SelectionChanged, and each selection change removes deselected items from the
 * list and appends newly selected ones. Copying runs only from the ListBox into the list.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.WPF.Shared.Behaviors
{
    public static class ListBoxSelectedItemsBehavior
    {
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(ListBoxSelectedItemsBehavior),
            new PropertyMetadata(null, OnSelectedItemsChanged));

        public static IList GetSelectedItems(DependencyObject element)
        {
            return (IList)element.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject element, IList value)
        {
            element.SetValue(SelectedItemsProperty, value);
        }

        private static void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox)sender;
            // Read on every event, so rebinding redirects later changes to the new list; when the
            // list is null, the event is ignored.
            var items = GetSelectedItems(listBox);
            if (items == null) return;

            // Removals run before additions, so an item that is both deselected and reselected in
            // one event stays in the list.
            foreach (var removedItem in e.RemovedItems)
            {
                items.Remove(removedItem);
            }

            foreach (var addedItem in e.AddedItems)
            {
                items.Add(addedItem);
            }
        }

        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListBox listBox)
            {
                // Unsubscribing before subscribing keeps exactly one handler, however often the
                // property changes; elements that are not a ListBox are ignored.
                listBox.SelectionChanged -= ListBox_SelectionChanged;
                listBox.SelectionChanged += ListBox_SelectionChanged;
            }
        }
    }
}
