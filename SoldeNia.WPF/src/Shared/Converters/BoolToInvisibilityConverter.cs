/*
 * Maps true to Collapsed and false to Visible. Anything that is not a bool, including null, is
 * treated as Collapsed. ConvertBack is unsupported, and ProvideValue reuses one shared instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class BoolToInvisibilityConverter : MarkupExtension, IValueConverter
{
    private static BoolToInvisibilityConverter? instance;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? (b ? Visibility.Collapsed : Visibility.Visible) : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ?? (instance = new BoolToInvisibilityConverter());
}
