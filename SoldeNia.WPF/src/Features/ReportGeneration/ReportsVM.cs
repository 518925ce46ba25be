/*
 * Builds named row and column templates in the background, lets the user switch templates or
 * toggle columns, rows and defined-data fields, redraws an HTML preview after each change, and
 * exports the report as XLSX, HTML or CSV. Choosing a template copies its flags into
 * CustomReportColumns and CustomReportRows. Changes to the title, subtitle, time zone, template,
 * toggles and the row dictionary's CollectionChanged event all lead to UpdatePreview. Three shared
 * flags throttle it: isSelectingTemplate holds back previews while a template is being applied,
 * and isUpdatingPreview with isPreviewPending merge requests that arrive during a build into one
 * more build. Export asks for a save path on a worker task, writes the file and opens it with the
 * default program.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.Collections;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Helpers;
using SoldeNia.WPF.Shared.Projects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Features.ReportGeneration;

public partial class ReportsVM : ObservableObject
{
    #region Fields

    private readonly IFileDialogService fileDialogService;
    private readonly IProjectContext projectContext;
    private readonly EventsReportGenerator reportGenerator;
    private readonly CustomLogReport reportObject;
    /// <summary>
    /// True while UpdatePreview's build loop runs; isPreviewPending records any request that
    /// arrives in that time.
    /// </summary>
    private bool isUpdatingPreview = false;
    private bool isPreviewPending = false;
    /// <summary>
    /// Set by SelectTemplate so that its many entry writes and its title change do not each start a
    /// preview.
    /// </summary>
    private bool isSelectingTemplate = false;

    [ObservableProperty]
    private ExportFormats exportFormat;

    [ObservableProperty]
    private bool isDefinedDataEnabled = true;

    [ObservableProperty]
    private bool isMetadataEnabled = true;

    [ObservableProperty]
    private string previewHTML = string.Empty;

    [ObservableProperty]
    private string subTitle = string.Empty;

    [ObservableProperty]
    private string title = string.Empty;

    private RelayCommand? colClickedCmd;
    private RelayCommand<string?>? columnCheckedCmd;
    private RelayCommand<string?>? columnUncheckedCmd;
    private RelayCommand? generateReportCmd;
    private RelayCommand? rowClickedCmd;
    private ReportTemplate? selectedTemplate;
    private TimeZoneInfo? selectedTimeZone;
    private RelayCommand<string?>? toggleDefinedCheckedCmd;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// The time zone defaults to the first system zone whose base offset is zero; First throws if
    /// there is none. The PropertyChanged handler is attached last, so these assignments do not
    /// reach it.
    /// </summary>
    public ReportsVM(IProjectContext projectContext, IFileDialogService fileDialogService, HistoricalDataService historicalDataService)
    {
        this.projectContext = projectContext;
        this.fileDialogService = fileDialogService;
        reportGenerator = new EventsReportGenerator();
        reportObject = new CustomLogReport(historicalDataService) { Name = "Custom Log" };
        TimeZones = TimeZoneInfo.GetSystemTimeZones();
        SelectedTimeZone = TimeZones.First(z => z.BaseUtcOffset == TimeSpan.Zero);
        CustomReportColumns = [];
        // Every column label starts checked; the template chosen later sets the real states.
        CustomReportColumns.AddRange(reportObject.ColumnLabels.ToDictionary(c => c, _ => true));

        InitializeTemplates(historicalDataService);
        PropertyChanged += ReportsVM_PropertyChanged;
    }

    #endregion Constructors

    #region Properties

    public ObservableDictionary<string, bool> CustomReportColumns { get; } = [];
    public Dictionary<string, bool> CustomReportDefined { get; } = [];
    public ObservableDictionary<string, bool> CustomReportRows { get; } = [];

    /// <summary>
    /// Jumps to the last template added, "Custom Log". SelectTemplate leaves the current checkboxes
    /// as they are for that template, so a header click only marks the layout as custom. Last
    /// throws if no template has been added yet.
    /// </summary>
    public RelayCommand ColClickedCmd => colClickedCmd ??= new RelayCommand(() =>
    {
        SelectedTemplate = Templates.Last();
    });

    /// <summary>
    /// Acts only on a known column that is currently unchecked, so a repeated check does not
    /// rebuild the preview. UpdatePreview is started without being awaited.
    /// </summary>
    public RelayCommand<string?> ColumnCheckedCmd => columnCheckedCmd ??= new RelayCommand<string?>((c) =>
    {
        if (string.IsNullOrEmpty(c)) return;
        if (CustomReportColumns.ContainsKey(c) && !CustomReportColumns[c])
        {
            CustomReportColumns[c] = true;
            UpdatePreview();
        }
    });

    public RelayCommand<string?> ColumnUncheckedCmd => columnUncheckedCmd ??= new RelayCommand<string?>((c) =>
    {
        if (string.IsNullOrEmpty(c)) return;
        if (CustomReportColumns.ContainsKey(c) && CustomReportColumns[c])
        {
            CustomReportColumns[c] = false;
            UpdatePreview();
        }
    });

    /// <summary>
    /// Does nothing without an open project; the dialog and the file work run inside Task.Run.
    /// </summary>
    public RelayCommand GenerateReportCmd => generateReportCmd ??= new RelayCommand(async () =>
    {
        if (projectContext.Project == null) return;

        // Xlsx and Html have their own filters and every other format falls through to CSV. The
        // default extension is the enum name, lower-cased, after a dot, e.g. Xlsx gives ".xlsx".
        string fileFilter = ExportFormat == ExportFormats.Xlsx ? "Excel files (*.xlsx)|*.xlsx"
            : ExportFormat == ExportFormats.Html ? "Hypertext (*.html)|*.html"
            : "Comma Separated Values (*.csv)|*.csv";

        await Task.Run(async () =>
        {
            // A cancelled dialog ends the export before any file is touched.
            if (!fileDialogService.SaveFileDialog(out var path, "Save Log",
                SelectedTemplate?.Name ?? "Custom Log", fileFilter, "." + ExportFormat.ToString().ToLower()))
            {
                return;
            }
            var file = new FileInfo(path);
            // Comparing with false skips a null Directory and creates only a directory that is
            // missing.
            if (file.Directory?.Exists == false)
            {
                file.Directory?.Create();
            }

            try
            {
                if (ExportFormat == ExportFormats.Html)
                {
                    // Only the keys of checked defined-data fields are passed. This call passes
                    // 100 as the last argument where the preview passes 70.
                    var html = await reportGenerator.GenerateHtml(reportObject,
                    SelectedTemplate?.Name ?? string.Empty, Title, SubTitle,
                    projectContext.Project.ProjectDetails, projectContext,
                    SelectedTimeZone!, CustomReportColumns.ToDictionary(), CustomReportRows.ToDictionary(),
                    CustomReportDefined.Where(c => c.Value).Select(c => c.Key), 100);
                    File.WriteAllText(path, html);
                }
                else if (ExportFormat == ExportFormats.Csv)
                {
                    var csv = await reportGenerator.GenerateCsv(reportObject, SelectedTemplate?.Name ?? string.Empty,
                    Title, SubTitle, projectContext.Project.ProjectDetails, projectContext,
                    SelectedTimeZone!, CustomReportColumns.ToDictionary(), CustomReportRows.ToDictionary(),
                    CustomReportDefined.Where(c => c.Value).Select(c => c.Key));
                    File.WriteAllText(path, csv);
                }
                else
                {
                    // For XLSX the generator is given the full path and writes the file itself.
                    await reportGenerator.Generate(file.FullName, reportObject,
                    SelectedTemplate?.Name ?? string.Empty, Title, SubTitle,
                    projectContext.Project.ProjectDetails, projectContext,
                    SelectedTimeZone!, CustomReportColumns.ToDictionary(), CustomReportRows.ToDictionary(),
                    CustomReportDefined.Where(c => c.Value).Select(c => c.Key));
                }
                // The file is opened only when generation and writing succeed; any exception ends
                // the export with no message.
                SystemCommandHelper.OpenWithDefaultProgram(file);
            }
            catch (Exception)
            {
            }
        });
    });

    public RelayCommand RowClickedCmd => rowClickedCmd ??= new RelayCommand(() =>
    {
        SelectedTemplate = Templates.Last();
    });

    public ReportTemplate? SelectedTemplate { get => selectedTemplate; set => SetProperty(ref selectedTemplate, value); }
    public TimeZoneInfo? SelectedTimeZone { get => selectedTimeZone; set => SetProperty(ref selectedTimeZone, value); }
    public ObservableCollection<ReportTemplate> Templates { get; } = [];
    public IEnumerable<TimeZoneInfo> TimeZones { get; } = [];

    /// <summary>
    /// Flips a known defined-data field and redraws the preview; unknown names are ignored.
    /// </summary>
    public RelayCommand<string?> ToggleDefinedCheckedCmd => toggleDefinedCheckedCmd ??= new RelayCommand<string?>((c) =>
    {
        if (string.IsNullOrEmpty(c)) return;
        if (CustomReportDefined.TryGetValue(c, out var value))
        {
            CustomReportDefined[c] = !value;
            UpdatePreview();
        }
    });

    #endregion Properties

    #region Methods

    /// <summary>
    /// Runs on a worker task, so the constructor returns before rows, templates or a selection
    /// exist.
    /// </summary>
    private void InitializeTemplates(HistoricalDataService historicalDataService)
    {
        Task.Run(async () =>
        {
            // add rows
            var rows = new Dictionary<string, bool>();
            rows.Add("Events", true);
            rows.Add("Recordings", true);
            rows.Add("Images", true);
            rows.Add("Data", false);
            rows.Add("NA", true);
            rows.Add("Low", true);
            rows.Add("Medium", true);
            rows.Add("High", true);
            rows.Add("Anomaly", false);

            foreach (var row in rows)
            {
                CustomReportRows.Add(row.Key, row.Value);
            }

            // Subscribed after the initial rows are added, so filling the dictionary does not
            // trigger previews.
            CustomReportRows.CollectionChanged += async (_, _) => await UpdatePreview();

            // add cols
            var columns = reportObject.ColumnLabels.Select(c => new KeyValuePair<string, bool>(c, true)).ToDictionary();

            // get videos
            var videos = await projectContext.Media.GetVideosAsync();
            // get images
            var images = await projectContext.Media.GetImagesAsync();

            // remove invalid channels
            for (int ch = 1; ch <= 6; ch++)
            {
                // A channel column from Ch1 to Ch6 is turned off when neither videos nor images
                // use that channel, e.g. media only on channels 1 and 3 turns off Ch2, Ch4, Ch5
                // and Ch6. The indexer adds the key if the label list lacked it.
                if (!videos.Any(v => v.ChannelNumber == ch) && !images.Any(i => i.ChannelNumber == ch))
                {
                    columns[$"Ch{ch}"] = false;
                }
            }

            columns["Raw Data"] = false;

            var definedDataFields = await historicalDataService.GetDefinedDataFields();
            foreach (var item in definedDataFields)
            {
                // Defined fields start unchecked; empty and repeated keys are skipped.
                if (!string.IsNullOrEmpty(item.Key) && !CustomReportDefined.ContainsKey(item.Key))
                {
                    CustomReportDefined.Add(item.Key, false);
                }
            }

            // add templates
            Templates.Add(new ReportTemplate("Inspection Log", rows, columns));

            // Each template gets rows and columns as they stand at its Add. Inspection Log has
            // every row but Data and Anomaly, Video Log turns Events and Images off, Photo Log has
            // Images and no Recordings, and Event Log has Events alone among the media rows.
            rows["Events"] = false;
            rows["Images"] = false;
            Templates.Add(new ReportTemplate("Video Log", rows, columns));
            rows["Recordings"] = false;
            rows["Images"] = true;
            Templates.Add(new ReportTemplate("Photo Log", rows, columns));
            rows["Images"] = false;
            rows["Events"] = true;

            Templates.Add(new ReportTemplate("Event Log", rows, columns));

            // Anomaly Log is Event Log with Anomaly on.
            rows["Anomaly"] = true;
            Templates.Add(new ReportTemplate("Anomaly Log", rows, columns));

            rows["Anomaly"] = false;
            rows["Events"] = false;
            rows["Data"] = true;

            // Data Log shows only the Data row and the Date, Time and Raw Data columns.
            foreach (var key in columns)
            {
                columns[key.Key] = false;
            }

            columns["Date"] = true;
            columns["Time"] = true;
            columns["Raw Data"] = true;

            Templates.Add(new ReportTemplate("Data Log", rows, columns));

            // Custom Log adds the Events, Recordings and Images rows to the Data Log settings.
            rows["Recordings"] = true;
            rows["Images"] = true;
            rows["Events"] = true;
            Templates.Add(new ReportTemplate("Custom Log", rows, columns));

            // The title is set before the selection; the selection then runs SelectTemplate
            // through the PropertyChanged handler.
            Title = Templates.First().Name;
            SelectedTemplate = Templates.First();
        });
    }

    /// <summary>
    /// Sends template changes to SelectTemplate and title, subtitle and time zone changes to a
    /// preview rebuild.
    /// </summary>
    private void ReportsVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectedTemplate))
        {
            SelectTemplate();
        }

        if (e.PropertyName is nameof(Title) or nameof(SubTitle) or nameof(SelectedTimeZone))
        {
            UpdatePreview();
        }
    }

    private void SelectTemplate()
    {
        if (SelectedTemplate == null) return;

        isSelectingTemplate = true;

        // Replaces the title only while it still equals a template name, so a typed title survives
        // a template switch; e.g. "Inspection Log" becomes "Video Log", but "Site A" is kept.
        if (Templates.Select(t => t.Name).Contains(Title))
        {
            Title = SelectedTemplate.Name;
        }

        // Custom Log keeps whatever the user has checked and only redraws.
        if (SelectedTemplate.Name == "Custom Log")
        {
            isSelectingTemplate = false;
            UpdatePreview();
            return;
        }

        // first do false
        foreach (var item in SelectedTemplate.Columns)
        {
            // Each key found in both the template and the dictionary ends with the template's
            // value; keys the template lacks keep their state.
            if (!item.Value && CustomReportColumns.ContainsKey(item.Key))
                CustomReportColumns[item.Key] = false;
        }
        foreach (var item in SelectedTemplate.Rows)
        {
            if (!item.Value && CustomReportRows.ContainsKey(item.Key))
                CustomReportRows[item.Key] = false;
        }

        // then do true
        foreach (var item in SelectedTemplate.Rows)
        {
            if (CustomReportRows.ContainsKey(item.Key))
                CustomReportRows[item.Key] = item.Value;
        }
        foreach (var item in SelectedTemplate.Columns)
        {
            if (CustomReportColumns.ContainsKey(item.Key))
                CustomReportColumns[item.Key] = item.Value;
        }

        isSelectingTemplate = false;

        // One preview after all writes, since isSelectingTemplate blocked the earlier ones.
        UpdatePreview();
    }

    private async Task UpdatePreview()
    {
        // The title is set before the first template is selected; a preview waits for the template.
        if (projectContext.Project == null || SelectedTemplate == null || isSelectingTemplate)
        {
            return;
        }

        // A change asked for during a build is previewed once more when that build ends.
        if (isUpdatingPreview)
        {
            // The flag is a bool, so any number of requests during one build lead to a single
            // extra pass.
            isPreviewPending = true;
            return;
        }

        isUpdatingPreview = true;

        do
        {
            isPreviewPending = false;
            // Each pass reads the current state, so the last pass shows the newest settings.
            PreviewHTML = await reportGenerator.GeneratePreview(reportObject,
                SelectedTemplate?.Name ?? string.Empty, Title, SubTitle,
                projectContext.Project.ProjectDetails, projectContext,
                SelectedTimeZone!, CustomReportColumns.ToDictionary(), CustomReportRows.ToDictionary(),
                CustomReportDefined.Where(c => c.Value).Select(c => c.Key), 70);
        }
        while (isPreviewPending);

        isUpdatingPreview = false;
    }

    #endregion Methods
}
