/*
 * Picks DropdownTemplate when the container sits inside a ComboBoxItem, as items in an open
 * drop-down list do. Otherwise it picks SelectedTemplate. Either template may be null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.Views;

public class IconTemplateSelector : DataTemplateSelector
{
    public DataTemplate? SelectedTemplate { get; set; }
    public DataTemplate? DropdownTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        return IsInDropDown(container) ? DropdownTemplate : SelectedTemplate;
    }

    private bool IsInDropDown(DependencyObject container)
    {
        // Walks up the visual tree from the container itself. A null container, or reaching the
        // root without a ComboBoxItem, yields false.
        while (container != null)
        {
            if (container is ComboBoxItem)
                return true;

            container = VisualTreeHelper.GetParent(container);
        }
        return false;
    }
}
