/*
 * Shows an element when the bound value equals the converter parameter under the value's own
 * Equals, so the types must match. A bound int 2 against the string parameter "2" written in XAML
 * gives Collapsed, and a null bound value is equal only to a null parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Shared.Converters;

public class AreObjectsEqualToVisibility : MarkupExtension, IValueConverter
{
    private static AreObjectsEqualToVisibility instance;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        instance ?? (instance = new AreObjectsEqualToVisibility());
}
