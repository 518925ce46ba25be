/*
 * Turns a span of grid cells into a pixel length for layout bindings, returning 0 for any input it
 * cannot use.
 */
using System.Windows.Markup;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Shared.Converters;

/// <summary>
/// Converts (cellCount, gridSize, divisions) into pixel size
/// Values[0] = cell count, Values[1] = gridSize, Values[2] = number of divisions of the grid.
/// Returns double pixel value, or 0 if inputs are invalid.
/// </summary>
public sealed class CellsToPixelsConverter : MarkupExtension, IMultiValueConverter
{
    private static CellsToPixelsConverter? instance;

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Length < 3)
            return 0d;

        // The values must already be boxed int, double and int; a double cell count or an int grid
        // size fails the pattern match and yields 0 rather than being converted.
        if (!TryGetInt(values[0], out int cells)) return 0d;
        if (!TryGetDouble(values[1], out double grid)) return 0d;
        if (!TryGetInt(values[2], out int div)) return 0d;
        // A zero or negative grid size or division count returns 0 instead of dividing by it or
        // producing a negative size.
        if (grid <= 0 || div <= 0) return 0d;

        // A negative cell count is clamped to 0. For example, cells 3, grid 300 and 12 divisions
        // give 25 pixels per cell and a length of 75.
        cells = Math.Max(0, cells);
        double cellSize = grid / div;
        return cells * cellSize;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => instance ?? (instance = new CellsToPixelsConverter());

    private static bool TryGetDouble(object value, out double result)
    {
        if (value is double d) { result = d; return true; }
        result = 0; return false;
    }

    private static bool TryGetInt(object value, out int result)
    {
        if (value is int i) { result = i; return true; }
        result = 0; return false;
    }
}
