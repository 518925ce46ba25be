/*
 * Returns Visible when any value after the first differs from it, and Collapsed when all match or
 * the array is empty; for example, (3, 3, 4) gives Visible and (3, 3) gives Collapsed. Values are
 * unboxed as int, so any other type throws InvalidCastException.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class AreIntEqualToVisibility: MarkupExtension, IMultiValueConverter
{
    private static AreIntEqualToVisibility instance;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Skip(1).Any(o => (int)o != (int)values[0]) ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ?? (instance = new AreIntEqualToVisibility());
}
