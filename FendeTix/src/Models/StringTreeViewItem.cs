/*
 * A line of the licence tree with the lines beneath it.
 */
using System.Collections.ObjectModel;

namespace FendeTix.Models;

public class StringTreeViewItem
{
    public StringTreeViewItem(string text)
    {
        Text = text;
    }

    public string Text { get; }
    public ObservableCollection<StringTreeViewItem> SubItems { get; } = new ObservableCollection<StringTreeViewItem>();

    public override string ToString() => Text;
}
