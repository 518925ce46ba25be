/* Stand-in for EPPlus 8's range HTML export over EPPlus 4.5.3.3: the range's cells as a <table>
   (merged cells as colspan/rowspan), one CSS class "epp-s{StyleID}" per cell style. */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using OfficeOpenXml.Style;

namespace OfficeOpenXml.Export.HtmlExport;

public sealed class HtmlRangeExportSettings
{
    public bool SetColumnWidth { get; set; }
}

public sealed class ExcelHtmlRangeExporter(ExcelRangeBase range)
{
    private readonly Dictionary<int, string> styles = [];

    public HtmlRangeExportSettings Settings { get; } = new();

    public string GetHtmlString()
    {
        var sheet = range.Worksheet;
        if (sheet.Dimension is not { } dim)
            return "<table class=\"epplus-table\" role=\"table\"></table>";
        int fromRow = range.Start.Row, fromCol = range.Start.Column;
        int toRow = Math.Min(range.End.Row, dim.End.Row), toCol = Math.Min(range.End.Column, dim.End.Column);

        var spans = new Dictionary<(int, int), (int Rows, int Cols)>();
        var covered = new HashSet<(int, int)>();
        foreach (var address in sheet.MergedCells.Where(a => a != null))
        {
            var merge = new ExcelAddress(address);
            int endRow = Math.Min(merge.End.Row, toRow), endCol = Math.Min(merge.End.Column, toCol);
            spans[(merge.Start.Row, merge.Start.Column)] = (endRow - merge.Start.Row + 1, endCol - merge.Start.Column + 1);
            for (var r = merge.Start.Row; r <= endRow; r++)
                for (var c = merge.Start.Column; c <= endCol; c++)
                    if (r != merge.Start.Row || c != merge.Start.Column)
                        covered.Add((r, c));
        }

        var html = new StringBuilder();
        if (this.Settings.SetColumnWidth)
        {
            var widths = Enumerable.Range(fromCol, toCol - fromCol + 1).Select(c => (int)Math.Round(sheet.Column(c).Width * 7)).ToList();
            html.Append($"<table class=\"epplus-table\" role=\"table\" style=\"table-layout:fixed;width:{widths.Sum()}px\"><colgroup>");
            widths.ForEach(w => html.Append($"<col style=\"width:{w}px\">"));
            html.Append("</colgroup>");
        }
        else
            html.Append("<table class=\"epplus-table\" role=\"table\">");

        html.Append("<tbody>");
        for (var r = fromRow; r <= toRow; r++)
        {
            html.Append("<tr role=\"row\">");
            for (var c = fromCol; c <= toCol; c++)
            {
                if (covered.Contains((r, c)))
                    continue;
                var cell = sheet.Cells[r, c];
                if (!this.styles.ContainsKey(cell.StyleID))
                    this.styles[cell.StyleID] = Css(cell.Style);
                html.Append($"<td role=\"cell\" class=\"epp-s{cell.StyleID}\"");
                if (spans.TryGetValue((r, c), out var span))
                    html.Append($" rowspan=\"{span.Rows}\" colspan=\"{span.Cols}\"");
                // Text that is one plain <a href> link (the report writes its hyperlinks so) stays markup; other text is encoded.
                var text = Regex.IsMatch(cell.Text, "^<a href=\"[^\"<>]*\">[^<>]*</a>$") ? cell.Text : WebUtility.HtmlEncode(cell.Text);
                html.Append('>').Append(text).Append("</td>");
            }
            html.Append("</tr>");
        }
        return html.Append("</tbody></table>").ToString();
    }

    public string GetCssString()
    {
        if (this.styles.Count == 0)
            this.GetHtmlString();
        var css = new StringBuilder("table.epplus-table{border-collapse:collapse;}table.epplus-table td{padding:0 2px;}");
        foreach (var (id, rule) in this.styles)
            css.Append($"table.epplus-table td.epp-s{id}{{{rule}}}");
        return css.ToString();
    }

    private static string Css(ExcelStyle style)
    {
        var css = new StringBuilder($"font-family:{style.Font.Name};font-size:{style.Font.Size.ToString(CultureInfo.InvariantCulture)}pt;");
        if (style.Font.Bold)
            css.Append("font-weight:bold;");
        if (Rgb(style.Font.Color) is { } color)
            css.Append($"color:{color};");
        if (style.Fill.PatternType == ExcelFillStyle.Solid && Rgb(style.Fill.BackgroundColor) is { } background)
            css.Append($"background-color:{background};");
        css.Append(style.HorizontalAlignment switch
        {
            ExcelHorizontalAlignment.Left => "text-align:left;",
            ExcelHorizontalAlignment.Center or ExcelHorizontalAlignment.CenterContinuous => "text-align:center;",
            ExcelHorizontalAlignment.Right => "text-align:right;",
            ExcelHorizontalAlignment.Justify or ExcelHorizontalAlignment.Distributed => "text-align:justify;",
            _ => string.Empty,
        });
        css.Append(style.VerticalAlignment switch
        {
            ExcelVerticalAlignment.Top => "vertical-align:top;",
            ExcelVerticalAlignment.Center => "vertical-align:middle;",
            _ => "vertical-align:bottom;",
        });
        return css.Append(style.WrapText ? "white-space:pre-wrap;" : "white-space:nowrap;").ToString();
    }

    /// <summary>"#RRGGBB" from an ARGB colour set with SetColor; null for theme, indexed or unset colours.</summary>
    private static string? Rgb(ExcelColor color) => color.Rgb is { Length: >= 6 } argb ? "#" + argb[^6..] : null;
}
