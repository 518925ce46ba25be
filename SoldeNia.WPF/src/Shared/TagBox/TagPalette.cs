/*
 * Shared tag colours, each parsed once from a hex string into a frozen brush when the class is
 * first used. DefaultBackground is the same instance as DefinedDataBrush, and it is the fallback
 * background for suggestions.
 */
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox;

public static class TagPalette
{
    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be shared by every tag and used from
    /// any thread.
    /// </summary>
    private static Brush Create(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex);
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Amber = Create("#CA8A04");

    public static readonly Brush Cyan = Create("#0891B2");

    public static readonly Brush DateTimeBrush = Create("#EA580C");

    public static readonly Brush DefinedDataBrush = Create("#2563EB");

    /// <summary>
    /// Static fields initialise in text order, so this line must stay below DefinedDataBrush or it
    /// would be null.
    /// </summary>
    public static readonly Brush DefaultBackground = DefinedDataBrush;

    public static readonly Brush Green = Create("#16A34A");

    public static readonly Brush Pink = Create("#DB2777");

    public static readonly Brush ProjectBrush = Create("#9333EA");

    public static readonly Brush Red = Create("#DC2626");

    public static readonly Brush Teal = Create("#0D9488");

    public static readonly Brush Violet = Create("#7C3AED");
}
