/*
 * Turns a grid cell index into a pixel offset for layout bindings, returning 0 for any input it
 * cannot use.
 */
using System.Windows.Markup;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Shared.Converters;

/// <summary>
/// Converts (cellIndex, gridSize, divisions) into pixel offset.
/// Values[0] = cell index, Values[1] = gridSize, Values[2] = number of divisions of the grid.
/// Returns double pixel value, or 0 if inputs are invalid.
/// </summary>
public sealed class CellToPixelsConverter : MarkupExtension, IMultiValueConverter
{
    private static CellToPixelsConverter? instance;

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (values == null || values.Length < 3)
            return 0d;

        // The values must be boxed int, double and int exactly; other numeric types yield 0
        // without conversion.
        if (!TryGetInt(values[0], out int cell)) return 0d;
        if (!TryGetDouble(values[1], out double grid)) return 0d;
        if (!TryGetInt(values[2], out int div)) return 0d;
        // A zero or negative grid size or division count returns 0 rather than dividing.
        if (grid <= 0 || div <= 0) return 0d;

        // Unlike the span converter, this one does not clamp a negative index, so it gives a
        // negative offset. For example, index 2, grid 400 and 8 divisions give 50 pixels per cell
        // and an offset of 100.
        double cellSize = grid / div;
        return cell * cellSize;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => instance ?? (instance = new CellToPixelsConverter());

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
