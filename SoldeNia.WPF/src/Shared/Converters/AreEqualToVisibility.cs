/*
 * A multi-value converter that shows an element only when every bound value is equal under
 * Distinct's default equality. An empty values array counts zero distinct values and so gives
 * Collapsed. ProvideValue hands every XAML use one shared instance.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class AreEqualToVisibility: MarkupExtension, IMultiValueConverter
{
    private static AreEqualToVisibility instance;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Distinct().Count() == 1 ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ?? (instance = new AreEqualToVisibility());
}
