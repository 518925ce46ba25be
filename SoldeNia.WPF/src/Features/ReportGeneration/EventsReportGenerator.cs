/*
 * Builds an events report worksheet and returns it as an .xlsx file, a CSV string or an HTML
 * string. Every output goes through CreateSheet, which gathers project detail fields, a
 * time-ordered list of media operations from GetOperations, and the events and data logs from the
 * project context, then lets CustomLogReport.Generate fill the sheet. The CSV and HTML paths build
 * the sheet in a package that has no file and then rework its cells: CSV flattens hyperlinks and
 * commas and reads fixed cell positions, while HTML turns hyperlink formulas into anchors and uses
 * EPPlus's HTML exporter. Preview mode caps how many records reach the report. The EPPlus license
 * is set before each ExcelPackage is created.
 */
using System.Diagnostics;
using System.IO;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.ProjectDetails;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Projects;
using System.Text.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Features.ReportGeneration;

public class EventsReportGenerator
{
    public async Task Generate(
        string filename,
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null)
    {
        // The check ignores case, so "Report.XLSX" passes, and any other extension is rejected
        // before the file system is touched.
        if (!filename.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
            throw new ArgumentException("filename must end in xlsx");
        // ExcelPackage opens any workbook already at this path, so deleting it first means the
        // package starts empty and the template sheet name cannot clash.
        var file = new FileInfo(filename);
        if (file.Exists)
            file.Delete();

        // EPPlus requires a license context before an ExcelPackage is constructed.
        ExcelPackage.License.SetNonCommercialOrganization("Example Organization");
        using var excel = new ExcelPackage(file);
        await CreateSheet(file, excel, report, template, title, subtitle, projectDetails, projectContext, timeZone, selectedColumns, selectedRows, definedTags);
        // Writes the workbook to the FileInfo given to the constructor.
        excel.Save();
    }

    public async Task<string> GenerateCsv(
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null)
    {
        ExcelPackage.License.SetNonCommercialOrganization("Example Organization");
        using var excel = new ExcelPackage();

        // report.Generate is handed this FileInfo, but this package is never saved, so the CSV
        // comes only from the in-memory sheet.
        var file = new FileInfo("dummy");
        // No preview flag is passed, so the CSV holds all operations, events and data logs.
        var sheet = await CreateSheet(file, excel, report, template, title, subtitle, projectDetails, projectContext, timeZone, selectedColumns, selectedRows, definedTags);

        // Strip hyperlink formulas but keep the link target
        foreach (var cell in sheet.Cells)
        {
            // Cells without a formula have an empty Formula, so only hyperlink cells enter this
            // branch.
            if (cell.Formula.StartsWith("HYPERLINK", StringComparison.OrdinalIgnoreCase))
            {
                // Both quoted arguments must be free of commas. HYPERLINK("C:\v\a.mp4", "a.mp4")
                // leaves the value C:\v\a.mp4. A target containing a comma does not match and
                // keeps its formula.
                var match = System.Text.RegularExpressions.Regex.Match(cell.Formula, @"HYPERLINK\(""([^,]+)"", ""([^,]+)""\)");
                if (match.Success)
                {
                    cell.Formula = string.Empty;
                    cell.Value = match.Groups[1].Value;
                }
            }
            // Remove thousands separators - comma is CSV delimiter so they break column alignment
            if (cell.Value != null)
            {
                // Every value is turned into its text, and all commas are removed, including those
                // inside free text: "1,234" becomes "1234" and "Port, aft" becomes "Port aft".
                var text = cell.Value.ToString();
                if (text != null)
                    cell.Value = text.Replace(",", string.Empty);
            }
        }

        // Output only the contents of the report table
        string csv = $"{sheet.Cells[1, 2].Value}\n";
        csv += $"{sheet.Cells[2, 2].Value}\n";

        // Header rows 3 to 7 are emitted as pairs from columns 4 and 8, then from columns 15 and
        // 19. These positions must match the layout that report.Generate writes.
        csv += $"{sheet.Cells[3, 4].Value},{sheet.Cells[3, 8].Value}\n";
        csv += $"{sheet.Cells[4, 4].Value},{sheet.Cells[4, 8].Value}\n";
        csv += $"{sheet.Cells[5, 4].Value},{sheet.Cells[5, 8].Value}\n";
        csv += $"{sheet.Cells[6, 4].Value},{sheet.Cells[6, 8].Value}\n";
        csv += $"{sheet.Cells[7, 4].Value},{sheet.Cells[7, 8].Value}\n";

        csv += $"{sheet.Cells[3, 15].Value},{sheet.Cells[3, 19].Value}\n";
        csv += $"{sheet.Cells[4, 15].Value},{sheet.Cells[4, 19].Value}\n";
        csv += $"{sheet.Cells[5, 15].Value},{sheet.Cells[5, 19].Value}\n";
        csv += $"{sheet.Cells[6, 15].Value},{sheet.Cells[6, 19].Value}\n";
        csv += $"{sheet.Cells[7, 15].Value},{sheet.Cells[7, 19].Value}\n";

        // The table is read from row 12 down to the last row the sheet reports.
        for (int row = 12; row <= sheet.Rows.Last().EndRow; row++)
        {
            // Each cell value is followed by a comma, so every row ends with a trailing comma. For
            // a merge over columns 2 to 4, col jumps to 4 after column 2 is written and then
            // increments to 5, so the merge yields one value.
            for (int col = 1; col <= sheet.Columns.Count(); col++)
            {
                var cell = sheet.Cells[row, col];
                csv += $"{cell.Value},";
                if (cell.Merge)
                    col = sheet.Cells[sheet.MergedCells[row, col]].End.Column;
            }
            csv += "\n";
            // When column 1 is merged over more than one row, the next row is skipped so the
            // merged block is written once. Only one row is skipped, whatever the span.
            if (sheet.Cells[row, 1].Merge)
            {
                var mergedCell = sheet.Cells[sheet.MergedCells[row, 1]];
                if (mergedCell.End.Row > mergedCell.Start.Row)
                    row++;
            }
        }
        return csv;
    }

    /// <summary>
    /// Produces the full HTML with no caps on record counts.
    /// </summary>
    public async Task<string> GenerateHtml(
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null,
        int scalePercent = 100)
    {
        return await GetHtml(
            report,
            template,
            title,
            subtitle,
            projectDetails,
            projectContext,
            timeZone,
            selectedColumns,
            selectedRows,
            definedTags,
            scalePercent);
    }

    /// <summary>
    /// Same as GenerateHtml, but in preview mode: at most 50 operations, 30 events and 100 data
    /// logs.
    /// </summary>
    public async Task<string> GeneratePreview(
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null,
        int scalePercent = 100)
    {
        return await GetHtml(
            report,
            template,
            title,
            subtitle,
            projectDetails,
            projectContext,
            timeZone,
            selectedColumns,
            selectedRows,
            definedTags,
            scalePercent,
            preview: true);
    }

    /// <summary>
    /// Turns saved images and recorded videos into one timeline. Each image gives one "File Saved"
    /// record. Videos are grouped by SessionId, and a video whose Created equals the earliest in
    /// its session is "File Started", otherwise "File Split". A video whose Ended equals the latest
    /// in its session adds a "File Completed" record. Example: A (10:00–10:10) and B (10:10–10:20)
    /// in one session give A started, B split, B completed.
    /// </summary>
    private static async Task<IReadOnlyList<OperationRecord>> GetOperations(
        IProjectContext projectContext)
    {
        var images = (await projectContext.Media.GetImagesAsync())
            .OrderBy(x => x.Created)
            .ToList();

        var videos = (await projectContext.Media.GetVideosAsync())
            .OrderBy(x => x.Created)
            .ToList();

        var videoSessions = videos
            .GroupBy(v => v.SessionId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    Start = g.Min(v => v.Created),
                    End = g.Max(v => v.Ended)
                });

        var operations = new List<OperationRecord>();

        foreach (var image in images)
        {
            operations.Add(new OperationRecord(
                image.Created,
                $"Framegrab: Ch{image.ChannelNumber}",
                "File Saved",
                image.Path ?? string.Empty
            ));
        }

        foreach (var video in videos)
        {
            // The lookup cannot miss, because the sessions were built from this same list of
            // videos.
            var session = videoSessions[video.SessionId];

            var started = video.Created == session.Start;
            var completed = video.Ended == session.End;

            operations.Add(new OperationRecord(
                video.Created,
                $"Recording: Ch{video.ChannelNumber}",
                started ? "File Started" : "File Split",
                video.Path ?? string.Empty
            ));

            if (completed)
            {
                operations.Add(new OperationRecord(
                    video.Ended,
                    $"Recording: Ch{video.ChannelNumber}",
                    "File Completed",
                    video.Path ?? string.Empty
                ));
            }
        }

        // OrderBy is stable, so records with equal timestamps keep insertion order: images before
        // videos, and a video's start before its completion.
        return operations
            .OrderBy(x => x.Timestamp)
            .ToList();
    }

    private async Task<ExcelWorksheet> CreateSheet(
        FileInfo file,
        ExcelPackage excel,
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null,
        bool preview = false)
    {

        // The worksheet is named by template, and a second sheet with the same name in one package
        // would be rejected.
        var sheet =  excel.Workbook.Worksheets.Add(template);
        var titles = new List<string>() { title, subtitle };

        // Standard fields are interleaved with up to five custom details, each placed after one
        // standard field.
        var fields = new Dictionary<string, string>();

        // A repeated or null label makes Add throw. The error is logged and every field after it
        // is left out, while the report is still generated.
        try
        {
            fields.Add("Project Name", projectDetails.Name);
            if (projectDetails.CustomDetails.Length > 0)
                fields.Add(projectDetails.CustomDetails[0].Label, projectDetails.CustomDetails[0].Value);
            fields.Add("Client", projectDetails.Client);
            if (projectDetails.CustomDetails.Length > 1)
                fields.Add(projectDetails.CustomDetails[1].Label, projectDetails.CustomDetails[1].Value);
            fields.Add("Date", projectDetails.Date.ToString());
            if (projectDetails.CustomDetails.Length > 2)
                fields.Add(projectDetails.CustomDetails[2].Label, projectDetails.CustomDetails[2].Value);
            fields.Add("Location", projectDetails.Location);
            if (projectDetails.CustomDetails.Length > 3)
                fields.Add(projectDetails.CustomDetails[3].Label, projectDetails.CustomDetails[3].Value);
            fields.Add("Vessel", projectDetails.Vessel);
            if (projectDetails.CustomDetails.Length > 4)
                fields.Add(projectDetails.CustomDetails[4].Label, projectDetails.CustomDetails[4].Value);
        }
        catch  (Exception ex)
        {
            EventLogService.WriteEntry($"Project details may contain duplicate label: {ex}", EventLogEntryType.Information, 1);
        }

        IEnumerable<OperationRecord> ops = await GetOperations(projectContext);

        // Operations are already time-ordered, so the preview keeps the earliest 50.
        if (preview)
            ops = ops.Take(50);

        // The whole operations list is written to the event log as JSON.
        EventLogService.WriteEntry("ops\n" + JsonSerializer.Serialize(ops), EventLogEntryType.Information, 1);

        var events = await projectContext.Events.GetAllAsync();

        if (preview)
            events = events.Take(30).ToList();

        var datalogs = await projectContext.DataLogs.GetAllAsync();

        if (preview)
            datalogs = datalogs.Take(100).ToList();

        // report.Generate writes titles, fields and all records into the sheet. The CSV and HTML
        // paths depend on the cell layout it produces.
        await report.Generate(
            file, sheet, titles, fields,
            events, ops, datalogs,
            timeZone, selectedColumns, selectedRows, definedTags);

        return sheet;
    }

    private async Task<string> GetHtml(
        CustomLogReport report,
        string template,
        string title,
        string subtitle,
        ProjectDetails.ProjectDetails projectDetails,
        IProjectContext projectContext,
        TimeZoneInfo timeZone,
        Dictionary<string, bool>? selectedColumns = null,
        Dictionary<string, bool>? selectedRows = null,
        IEnumerable<string>? definedTags = null,
        int scalePercent = 100,
        bool preview = false)
    {
        ExcelPackage.License.SetNonCommercialOrganization("Example Organization");
        using var excel = new ExcelPackage();

        var file = new FileInfo("dummy");
        var sheet = await CreateSheet(file, excel, report, template, title, subtitle, projectDetails, projectContext, timeZone, selectedColumns, selectedRows, definedTags, preview);

        foreach (var cell in sheet.Cells)
        {
           if (cell.Formula.StartsWith("HYPERLINK", StringComparison.OrdinalIgnoreCase))
            {
                var match = System.Text.RegularExpressions.Regex.Match(cell.Formula, @"HYPERLINK\(""([^,]+)"", ""([^,]+)""\)");
                if (match.Success)
                {
                    // href comes from the first argument and the link text from the second. A
                    // formula whose arguments contain commas does not match and is left unchanged.
                    cell.Value = $"<a href=\"{match.Groups[1].Value}\">{match.Groups[2].Value}</a>";
                }
            }
        }

        // Evaluates the workbook's formulas so the exporter has computed values.
        CalculationExtension.Calculate(excel.Workbook);
        var htmlExporter = sheet.Cells.CreateHtmlExporter();
        // Writes the sheet's column widths into the HTML so the layout follows the worksheet.
        htmlExporter.Settings.SetColumnWidth = true;
        var html = htmlExporter.GetHtmlString();
        var css = htmlExporter.GetCssString();

        // Combine HTML and CSS, apply the zoom, swap the font and fill empty cells
        var styledHtml = $"<html><head><style>{css}</style></head><body>{html}</body></html>";
        // Prepends a doctype and an IE=edge meta tag, and sets body zoom from scalePercent (80
        // gives zoom:80%) with hidden overflow. It replaces the Aptos Narrow font with Arial and
        // puts &nbsp; into empty cells while keeping their style class, so <td role="cell"
        // class="epp-s3"></td> gains content.
        return System.Text.RegularExpressions.Regex.Replace(styledHtml.Replace("<html><head><style>", $"<!DOCTYPE html><html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><style>body{{zoom:{scalePercent}%;overflow:hidden;}}").Replace("Aptos Narrow", "Arial"), 
            @"<td role=\""cell\"" class=\""epp-s(\d+)\""><\/td>",
            @$"<td role=""cell"" class=""epp-s$1"">&nbsp;</td>");
    }
}
