/*
 * The inverse of AreIntEqualToVisibility's int comparison: Visible only when every value equals the first. For
 * example, (5, 5, 5) gives Visible and (5, 6) gives Collapsed, while a single value or an empty
 * array gives Visible.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class AreIntNotEqualToVisibility : MarkupExtension, IMultiValueConverter
{
    private static AreIntNotEqualToVisibility instance;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Skip(1).Any(o => (int)o != (int)values[0]) ? Visibility.Collapsed : Visibility.Visible;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ?? (instance = new AreIntNotEqualToVisibility());
}
