using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace SoldeNia.WPF.Features.ReportGeneration;

/// <summary>
/// Color tokens and fill helpers for report sheets.
/// </summary>
internal static class ReportPalette
{
    /// <summary>Anomaly rows.</summary>
    public static readonly Color AnomalyBackground = ColorTranslator.FromHtml("#FEE2E2");
    public static readonly Color AnomalyForeground = ColorTranslator.FromHtml("#991B1B");

    /// <summary>Column header row.</summary>
    public static readonly Color HeaderBackground = ColorTranslator.FromHtml("#1F2937");
    public static readonly Color HeaderForeground = Color.White;

    /// <summary>Photo capture rows.</summary>
    public static readonly Color PhotoBackground = ColorTranslator.FromHtml("#DCFCE7");
    public static readonly Color PhotoForeground = ColorTranslator.FromHtml("#166534");

    /// <summary>Video capture rows.</summary>
    public static readonly Color VideoBackground = ColorTranslator.FromHtml("#FEF3C7");
    public static readonly Color VideoForeground = ColorTranslator.FromHtml("#92400E");

    /// <summary>Zebra striping for readability of long tables.</summary>
    public static readonly Color ZebraBackground = ColorTranslator.FromHtml("#F9FAFB");

    /// <summary>
    /// Applies the column-header row styling.
    /// </summary>
    public static void ApplyColumnHeader(ExcelRange range)
    {
        range.Style.Fill.PatternType = ExcelFillStyle.Solid;
        range.Style.Fill.BackgroundColor.SetColor(HeaderBackground);
        range.Style.Font.Color.SetColor(HeaderForeground);
        range.Style.Font.Bold = true;
        range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
    }

    /// <summary>
    /// Applies a solid fill and, optionally, a font color to a range.
    /// </summary>
    public static void ApplyFill(ExcelRange range, Color backgroundColor, Color? foregroundColor = null)
    {
        range.Style.Fill.PatternType = ExcelFillStyle.Solid;
        range.Style.Fill.BackgroundColor.SetColor(backgroundColor);
        if (foregroundColor.HasValue)
            range.Style.Font.Color.SetColor(foregroundColor.Value);
    }
}
