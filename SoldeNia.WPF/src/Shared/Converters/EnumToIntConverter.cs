/*
 * Gives an enum value's number, for an int property bound to an enum (an event's severity to its
 * badge). ConvertBack is unsupported, and ProvideValue reuses one shared instance.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class EnumToIntConverter : MarkupExtension, IValueConverter
{
    private static EnumToIntConverter? instance;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        System.Convert.ToInt32(value, culture);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ??= new EnumToIntConverter();
}
