/* Stand-in for EPPlus 8 members over EPPlus 4.5.3.3: ExcelPackage.License, ExcelWorksheet.Rows/Columns
   (over the sheet's used Dimension) and ExcelRangeBase.CreateHtmlExporter(). */
using OfficeOpenXml.Export.HtmlExport;

namespace OfficeOpenXml;

/// <summary>Records the licence context; EPPlus 4.5.3.3 itself needs none.</summary>
public sealed class EPPlusLicense
{
    public string? NonCommercialOrganization { get; private set; }

    public void SetNonCommercialOrganization(string organizationName) => this.NonCommercialOrganization = organizationName;
}

public sealed record ExcelRangeRow(int StartRow, int EndRow);

public sealed record ExcelRangeColumn(int StartColumn, int EndColumn);

public static class ExcelExtensions
{
    private static readonly EPPlusLicense license = new();

    extension(ExcelPackage)
    {
        public static EPPlusLicense License => license;
    }

    extension(ExcelWorksheet sheet)
    {
        public IEnumerable<ExcelRangeRow> Rows => sheet.Dimension is { } d
            ? Enumerable.Range(d.Start.Row, d.Rows).Select(r => new ExcelRangeRow(r, r)) : [];

        public IEnumerable<ExcelRangeColumn> Columns => sheet.Dimension is { } d
            ? Enumerable.Range(d.Start.Column, d.Columns).Select(c => new ExcelRangeColumn(c, c)) : [];
    }

    extension(ExcelRangeBase range)
    {
        public ExcelHtmlRangeExporter CreateHtmlExporter() => new(range);
    }
}
