/*
 * Reports: a project's events, recordings, frame grabs and data logs go into Xlsx, CSV and HTML
 * through EventsReportGenerator and CustomLogReport as ReportsVM calls them; severity, row and
 * column choices leave rows out; ReportsVM shows its first template's title and a preview, rebuilt when
 * a template is picked, a row is clicked during a build, or the time zone changes.
 */
using OfficeOpenXml;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.ReportGeneration;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Collections;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.Tests;

public sealed class ReportTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("report");
    private readonly ProjectContext context = new(new ProjectStoresFactory());

    // The generator logs to the Windows event log; verbosity 0 drops those entries here.
    public ReportTests() => EventLogService.SetVerbosity(0);

    public void Dispose() => root.Delete(true);

    private async Task<HistoricalDataService> OpenAsync(bool withRecords)
    {
        await context.InitializeAsync(root.CreateSubdirectory("Dive 7"));
        context.Project.ProjectDetails.Client = "Acme Subsea";
        if (withRecords)
        {
            await context.Media.AddVideoAsync(new VideoInfo { ChannelNumber = 1, Created = T0, Duration = TimeSpan.FromSeconds(60), Path = "ch1_001.mp4", SessionId = Guid.NewGuid() });
            await context.Media.AddImageAsync(new ImageInfo { ChannelNumber = 2, Created = T0.AddSeconds(20), Path = "ch2_001.jpg" });
            await context.Events.AddAsync(new EventRecord(T0.AddSeconds(10), "Pipeline", "Crack", Severity.High, "", "Site A"));
            await context.Events.AddAsync(new EventRecord(T0.AddSeconds(30), "Anomaly", "Dent", Severity.Medium, "", "Site B"));
            await context.Events.AddAsync(new EventRecord(T0.AddSeconds(40), "General", "Note", Severity.Low, ""));
            await context.Events.AddAsync(new EventRecord(T0.AddSeconds(50), "General", "Marker", Severity.NotApplicable, ""));
            await context.DataLogs.AddRangeAsync([new DataLog(T0.AddSeconds(5), "$DEPTH 12.5"), new DataLog(T0.AddSeconds(25), "$DEPTH 13.0")]);
        }
        return new HistoricalDataService(context, new DataDefiningService(new DBDataDefinitionProvider(context)));
    }

    // The Inspection Log template's choices, as ReportsVM builds them for a project with media on Ch1 and Ch2.
    private static (Dictionary<string, bool> Columns, Dictionary<string, bool> Rows) Inspection(CustomLogReport report)
    {
        var columns = report.ColumnLabels.ToDictionary(c => c, c => c is not ("Ch3" or "Ch4" or "Ch5" or "Ch6" or "Raw Data"));
        var rows = new Dictionary<string, bool> { ["Events"] = true, ["Recordings"] = true, ["Images"] = true, ["Data"] = false, ["NA"] = true, ["Low"] = true, ["Medium"] = true, ["High"] = true, ["Anomaly"] = false };
        return (columns, rows);
    }

    private async Task<List<string>> XlsxRowsAsync(HistoricalDataService history, Action<Dictionary<string, bool>, Dictionary<string, bool>>? choose = null)
    {
        var report = new CustomLogReport(history);
        var (columns, rows) = Inspection(report);
        choose?.Invoke(columns, rows);
        var path = Path.Combine(context.ProjectDirectory, "Inspection Log.xlsx");
        await new EventsReportGenerator().Generate(path, report, "Inspection Log", "Inspection Log", "Dive 7", context.Project.ProjectDetails, context, TimeZoneInfo.Utc, columns, rows, []);

        using var excel = new ExcelPackage(new FileInfo(path));
        var sheet = excel.Workbook.Worksheets["Inspection Log"];
        Assert.Equal("Inspection Log", sheet.Cells[1, 2].Value);
        Assert.Equal("Acme Subsea", sheet.Cells[4, 8].Value);
        Assert.StartsWith("Time (UTC)", sheet.Cells[12, 3].Text);
        return Enumerable.Range(13, Math.Max(0, sheet.Dimension.End.Row - 12))
            .Select(r => string.Join("|", Enumerable.Range(1, 24).Select(c => sheet.Cells[r, c].Formula is { Length: > 0 } f ? f : sheet.Cells[r, c].Text).Where(t => t != "")))
            .Where(r => r != "").ToList();
    }

    [Fact]
    public async Task EachFormatHoldsTheEventsRecordingsAndFrameGrabsWithTheirLinks()
    {
        var history = await OpenAsync(withRecords: true);

        var rows = await XlsxRowsAsync(history);
        Assert.Equal(
        [
            "2026-01-05|10:00:00|Started Recording|00:00:00|HYPERLINK(\"ch1_001.mp4\", \"vid1\")",
            "2026-01-05|10:00:10|Site A|Pipeline / Crack|00:00:10",
            "2026-01-05|10:00:20|Captured Image|00:00:20|HYPERLINK(\"ch2_001.jpg\", \"ph2\")",
            "2026-01-05|10:00:30|Site B|Anomaly / Dent|00:00:30",
            "2026-01-05|10:00:40|General / Note|00:00:40",
            "2026-01-05|10:00:50|General / Marker|00:00:50",
            "2026-01-05|10:01:00|Stopped Recording|00:01:00|HYPERLINK(\"ch1_001.mp4\", \"vid1\")",
        ], rows);

        var report = new CustomLogReport(history);
        var (columns, choices) = Inspection(report);
        var generator = new EventsReportGenerator();
        var csv = await generator.GenerateCsv(report, "Inspection Log", "Inspection Log", "Dive 7", context.Project.ProjectDetails, context, TimeZoneInfo.Utc, columns, choices, []);
        var html = await generator.GenerateHtml(report, "Inspection Log", "Inspection Log", "Dive 7", context.Project.ProjectDetails, context, TimeZoneInfo.Utc, columns, choices, [], 100);
        File.WriteAllText(Path.Combine(context.ProjectDirectory, "log.csv"), csv);
        File.WriteAllText(Path.Combine(context.ProjectDirectory, "log.html"), html);

        var lines = File.ReadAllLines(Path.Combine(context.ProjectDirectory, "log.csv"));
        Assert.Equal(["Inspection Log", "Dive 7"], lines[..2]);
        Assert.Contains("Client:,Acme Subsea", lines);
        var csvRows = lines.SkipWhile(l => !l.StartsWith("Date,")).Skip(1).Select(l => l.TrimEnd(',')).ToList();
        Assert.Equal(7, csvRows.Count);
        Assert.Equal("2026-01-05,10:00:10,Site A,Pipeline / Crack,00:00:10", csvRows[1]);
        Assert.Equal("2026-01-05,10:00:20,,Captured Image,00:00:20,,ch2_001.jpg", csvRows[2]);

        var page = File.ReadAllText(Path.Combine(context.ProjectDirectory, "log.html"));
        Assert.Contains("Acme Subsea", page);
        foreach (var text in new[] { "Started Recording", "Pipeline / Crack", "Captured Image", "Anomaly / Dent", "General / Note", "General / Marker", "Stopped Recording" })
            Assert.Contains($">{text}</td>", page);
        Assert.Contains("<a href=\"ch2_001.jpg\">ph2</a>", page);
        Assert.Contains("background-color:#FEE2E2", page);
    }

    [Fact]
    public async Task SeverityAndRowChoicesLeaveTheOtherRowsOut()
    {
        var history = await OpenAsync(withRecords: true);

        var high = await XlsxRowsAsync(history, (_, rows) => (rows["Low"], rows["Medium"], rows["NA"], rows["Recordings"], rows["Images"]) = (false, false, false, false, false));
        Assert.Equal(["2026-01-05|10:00:10|Site A|Pipeline / Crack|00:00:10"], high);

        var anomalies = await XlsxRowsAsync(history, (_, rows) => (rows["Anomaly"], rows["Recordings"], rows["Images"]) = (true, false, false));
        Assert.Equal(["2026-01-05|10:00:30|Site B|Anomaly / Dent|00:00:30"], anomalies);

        // A second channel recording from half a second later, whose columns are not chosen, leaves
        // the first channel's row whole; its stop after an event has no video time to show.
        await context.Media.AddVideoAsync(new VideoInfo { ChannelNumber = 2, Created = T0.AddMilliseconds(500), Duration = TimeSpan.FromSeconds(70), Path = "ch2_001.mp4", SessionId = Guid.NewGuid() });
        await context.Events.AddAsync(new EventRecord(T0.AddSeconds(65), "General", "Surface", Severity.High, ""));
        var ch2Hidden = await XlsxRowsAsync(history, (columns, rows) => (columns["Log Event"], columns["Video Time"], columns["Ch2"], rows["Low"], rows["Medium"], rows["NA"], rows["Images"]) = (false, false, false, false, false, false, false));
        Assert.Equal(["2026-01-05|10:00:00|HYPERLINK(\"ch1_001.mp4\", \"vid1\")", "2026-01-05|10:00:10|Site A", "2026-01-05|10:01:00|HYPERLINK(\"ch1_001.mp4\", \"vid1\")", "2026-01-05|10:01:05"], ch2Hidden);
        var ch2Shown = await XlsxRowsAsync(history, (_, rows) => (rows["Low"], rows["Medium"], rows["NA"], rows["Images"]) = (false, false, false, false));
        Assert.Equal("2026-01-05|10:01:10|Stopped Recording|HYPERLINK(\"ch2_001.mp4\", \"vid2\")", ch2Shown[^1]);
    }

    [Fact]
    public async Task InlineDataRowsTakeOneRowAndLeaveTheNextEventWhole()
    {
        var history = await OpenAsync(withRecords: true);

        var rows = await XlsxRowsAsync(history, (columns, rows) => (columns["Raw Data"], rows["Data"], rows["Recordings"], rows["Images"], rows["Low"], rows["NA"]) = (true, true, false, false, false, false));
        Assert.Equal(
        [
            "2026-01-05|10:00:05|$DEPTH 12.5",
            "2026-01-05|10:00:10|Site A|Pipeline / Crack|00:00:10|$DEPTH 12.5",
            "2026-01-05|10:00:25|$DEPTH 13.0",
            "2026-01-05|10:00:30|Site B|Anomaly / Dent|00:00:30|$DEPTH 13.0",
        ], rows);
    }

    [Fact]
    public async Task EmptyProjectGivesDetailsAndNoRows()
    {
        var history = await OpenAsync(withRecords: false);

        Assert.Empty(await XlsxRowsAsync(history));
    }

    [Fact]
    public async Task ReportsVMTitlesItsFirstTemplateAndPreviewsIt()
    {
        var history = await OpenAsync(withRecords: true);
        var titles = new List<string>();
        var vm = new ReportsVM(context, new NoDialog(), history);
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ReportsVM.Title)) titles.Add(vm.Title); };

        for (var i = 0; i < 200 && !vm.PreviewHTML.Contains("Pipeline / Crack"); i++)
            await Task.Delay(50);

        Assert.Equal("Inspection Log", vm.Title);
        Assert.Contains("Inspection Log", titles);
        Assert.Equal(["Inspection Log", "Video Log", "Photo Log", "Event Log", "Anomaly Log", "Data Log", "Custom Log"], vm.Templates.Select(t => t.Name));
        Assert.False(vm.CustomReportColumns.First(c => c.Key == "Ch3").Value);
        Assert.Contains(">Pipeline / Crack</td>", vm.PreviewHTML);
    }

    [Fact]
    public async Task RowClickDuringAPreviewBuildLeavesTheCustomLogPreviewAndTimeZoneRebuildsIt()
    {
        var vm = new ReportsVM(context, new NoDialog(), await OpenAsync(withRecords: true));
        for (var i = 0; i < 200 && !vm.PreviewHTML.Contains("Inspection Log"); i++)
            await Task.Delay(50);

        // As ReportOptionsControl's row check box does: the row change starts a build, then the click.
        vm.CustomReportRows["Images"] = false;
        vm.RowClickedCmd.Execute(null);
        for (var i = 0; i < 200 && !vm.PreviewHTML.Contains("Custom Log"); i++)
            await Task.Delay(50);

        Assert.Equal("Custom Log", vm.Title);
        Assert.Contains(">Custom Log<", vm.PreviewHTML);

        vm.SelectedTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
        for (var i = 0; i < 200 && !vm.PreviewHTML.Contains("Time (+09:00)"); i++)
            await Task.Delay(50);
        Assert.Contains("Time (+09:00)", vm.PreviewHTML);
    }

    [Fact]
    public void ObservableDictionaryTellsOfAddedAndReplacedValues()
    {
        ObservableDictionary<string, bool> rows = new() { { "Events", true }, { "Images", true } };
        var changes = new List<System.Collections.Specialized.NotifyCollectionChangedEventArgs>();
        rows.CollectionChanged += (_, e) => changes.Add(e);

        rows["Images"] = false;
        rows["Data"] = true;

        Assert.Equal((System.Collections.Specialized.NotifyCollectionChangedAction.Replace, 1), (changes[0].Action, changes[0].NewStartingIndex));
        Assert.Equal((System.Collections.Specialized.NotifyCollectionChangedAction.Add, 2), (changes[1].Action, changes[1].NewStartingIndex));
        Assert.Equal([true, false, true], rows.Select(r => r.Value));
    }

    private sealed class NoDialog : IFileDialogService
    {
        public bool SaveFileDialog(out string path, string title, string defaultFilename, string filter, string defaultExtension)
        {
            path = string.Empty;
            return false;
        }

        public string OpenFileDialog(string title, string filter) => string.Empty;

        public string[] OpenFilesDialog(string title, string filter) => [];

        public Task<string?> OpenProjectFileAsync() => Task.FromResult<string?>(null);

        public Task<string?> OpenEventsFileAsync() => Task.FromResult<string?>(null);
    }
}
