/*
 * Holds one checkable tree entry that notifies the UI, with a display value, icon, severity, a
 * fixed list of field names and child entries for nesting. Each property setter goes through
 * SetProperty, which raises a change notification only when the new value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using System.Collections.ObjectModel;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class ApertureTreeViewItem : ObservableObject
{
    private PathGeometry icon;

    private bool isChecked;

    private int severity;

    private string value;

    public IEnumerable<string> Fields { get; }

    public ObservableCollection<ApertureTreeViewItem> Children { get; } = new();

    public PathGeometry Icon
    {
        get => this.icon;
        set => SetProperty(ref this.icon, value);
    }

    public bool IsChecked
    {
        get => this.isChecked;
        set => SetProperty(ref this.isChecked, value);
    }

    public int Severity
    {
        get => this.severity;
        set => SetProperty(ref this.severity, value);
    }

    public string Value
    {
        get => this.value;
        set => SetProperty(ref this.value, value);
    }

    public ApertureTreeViewItem(string value, PathGeometry icon, int severity = 0, IEnumerable<string>? fields = null)
    {
        Value = value;
        Icon = icon;
        Severity = severity;

        // A null fields argument becomes an empty sequence, so Fields is never null.
        Fields = fields ?? Enumerable.Empty<string>();
        IsChecked = false;
    }

    /// <summary>
    /// Returns Value, so controls that show the item as text display its value.
    /// </summary>
    public override string ToString() => Value;
}
