/*
 * Builds an Excel log that merges event records, device operations and optional raw data lines
 * into one time-ordered table. Generate lays the sheet out from top to bottom: column widths,
 * titles, project details, a colour key, a header row, and then the body rows written by
 * WriteRows. Each logical column, such as Date, a channel or a tag, spans a number of physical
 * five-wide sheet columns held in ColumnWidths. Every table write maps its logical index to sheet
 * columns through GetColumn and the Table helpers. The column and row selections passed to
 * Generate are stored in fields that the other methods read, so InitializeColumns and the
 * selectedRows assignment must run before anything else is written.
 */
#nullable disable
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.EventLogs;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class CustomLogReport
    {
        /// <summary>
        /// Service tags passed to the write helpers, which ShouldSkipService matches against the
        /// row selection. Image and ImageShortName hold the same text, so both are filtered by the
        /// Images row type.
        /// </summary>
        private const string Image = "Still";
        private const string ImageShortName = "Still";
        private const string ImageShortNameFrameGrab = "Framegrab";
        private const string VideoShortName = "Recording";
        private const string EventShortName = "Event";
        /// <summary>
        /// Keys looked up in selectedRows by ShowRowType; a missing key counts as not shown.
        /// </summary>
        private const string RowShowImages = "Images";
        private const string RowShowVideos = "Recordings";
        private const string RowShowEvents = "Events";
        private const string RowShowData = "Data";

        /// <summary>
        /// May be null; every use is guarded, and when it is null the tag columns stay blank.
        /// </summary>
        private readonly HistoricalDataService historicalDataService;

        /// <summary>
        /// Base logical columns in fixed order. The writers hard-code positions 1 to 12 (1 Date, 2
        /// Time, 3 plan item, 4 log event, 5 video time, 6 to 11 channels, 12 raw data), and
        /// defined tags are appended from position 13.
        /// </summary>
        private readonly IEnumerable<string> columnLabels = ["Date", "Time", "Project Plan Item", "Log Event", "Video Time", "Ch1", "Ch2", "Ch3", "Ch4", "Ch5", "Ch6", "Raw Data"];
        /// <summary>
        /// Number of physical sheet columns each base logical column spans, parallel to
        /// columnLabels; for example Raw Data covers 20 columns of width 5.
        /// </summary>
        private readonly IEnumerable<int> columnWidths = [2, 3, 7, 7, 2, 1, 1, 1, 1, 1, 1, 20];
        /// <summary>
        /// Working copy of the spans for the current report. Deselected base columns get 0 and each
        /// defined tag adds 3, so the sum is the table width in sheet columns.
        /// </summary>
        private List<int> ColumnWidths = [];
        /// <summary>
        /// Indexed by logical column minus one and only as long as the selection dictionary, so
        /// IsColumnSelected treats any higher column, such as a tag, as selected.
        /// </summary>
        private bool[] selectedColumns = [];
        private Dictionary<string, bool> selectedRows = [];

        /// <summary>
        /// Holds the base labels after construction; after Generate it holds the base labels plus
        /// the defined tags, and their positions decide which column each tag uses.
        /// </summary>
        public List<string> ColumnLabels { get; } = [];
        public string Name { get; set; } = "Custom Log";
        
        public CustomLogReport(HistoricalDataService historicalDataService)
        {
            this.historicalDataService = historicalDataService;
            // Seeds the labels so callers can read them before any report is generated.
            ColumnLabels.AddRange(columnLabels);
        }
        
        public async Task Generate(FileInfo file, ExcelWorksheet sheet, IEnumerable<string> titles, Dictionary<string, string> projectDetails, IEnumerable<EventRecord> events, IEnumerable<OperationRecord> operations, IEnumerable<DataLog> data, TimeZoneInfo timeZone, Dictionary<string, bool> selectedColumns, Dictionary<string, bool> selectedRows, IEnumerable<string> definedTags)
        {
            try
            {
                // The standard offset is added to UTC timestamps for display; this value does not
                // include daylight saving shifts.
                var tzOffset = timeZone.BaseUtcOffset;
                // WriteRows merges the three lists by advancing an index into each, and GetData
                // picks the last log not after a time, so all three lists must be in ascending
                // timestamp order.
                var eventList = events.OrderBy(x => x.Timestamp).ToList();
                var operationList = operations.OrderBy(x => x.Timestamp).ToList();
                var dataList = data.OrderBy(x => x.Timestamp).ToList();

                this.selectedRows = selectedRows;

                // Must run before the other writers, because widths, the header fill and every
                // table cell position depend on the rebuilt ColumnWidths and selection.
                InitializeColumns(selectedColumns, definedTags);
                WriteColumnWidths(sheet);
                WriteTitles(sheet, titles);
                // Returns the last row used by the details block. WriteKey places the key two rows
                // below that, the column headers go two rows below the key, and the body starts on
                // the next row.
                var headerRow = WriteProjectDetails(sheet, projectDetails);
                headerRow = WriteKey(sheet, headerRow);
                headerRow += 2;
                WriteColumnHeaders(sheet, headerRow, timeZone);
                // The row loop runs on the thread pool; awaiting it keeps its exceptions inside
                // this try block.
                await Task.Run(() => WriteRows(file, sheet, eventList, operationList, dataList, tzOffset, headerRow + 1));
            }
            catch (Exception ex)
            {
                // Any failure stops the report at the point it reached and is only recorded in the
                // event log, so the caller sees normal completion.
                EventLogService.WriteEntry($"Exception writing log line\n{ex}", EventLogEntryType.Information, 1);
            }
        }

        /// <summary>
        /// Takes the last character of the service as the channel digit; for example "Recording 3"
        /// gives 3, which maps to logical column 8 (5 + channel). An empty service or a non-digit
        /// ending gives 0, which maps to column 5.
        /// </summary>
        private static int GetChannelIndex(OperationRecord record)
        {
            if (!int.TryParse(record.Service.LastOrDefault().ToString(), out var channel))
                return 0;
            return channel;
        }

        /// <summary>
        /// Returns the Data of the latest log at or before the timestamp, or empty when there are
        /// no logs or the timestamp precedes the first one. For example, with logs at 10:00 and
        /// 10:05, a timestamp of 10:03 gives the 10:00 data. The early return also keeps Last from
        /// throwing when no log qualifies.
        /// </summary>
        private static string GetData(IReadOnlyList<DataLog> data, DateTimeOffset timestamp)
        {
            if (data.Count == 0 || timestamp < data[0].Timestamp)
                return string.Empty;
            return data.Last(x => x.Timestamp <= timestamp).Data;
        }

        /// <summary>
        /// Returns the text before the first colon, so "Recording:Ch2" yields "Recording"; with no
        /// colon the whole service string is returned.
        /// </summary>
        private static string GetServiceName(OperationRecord record)
        {
            var match = Regex.Match(record.Service, "([^:]+):");
            if (!match.Success)
                return record.Service;
            return match.Groups[1].Value;
        }

        /// <summary>
        /// A framegrab counts only once its file is saved and a still only once it is taken; other
        /// operations of those services are not images.
        /// </summary>
        private static bool IsImageOperation(OperationRecord operation)
        {
            return operation.Service.Contains("Framegrab") && operation.Description == "File Saved"
                || operation.Service.Contains("Still") && operation.Description == "Still Taken";
        }

        /// <summary>
        /// Treats an image operation within two seconds either side of the event as belonging to
        /// it. WriteRows uses this both to let the event go first and to attach the images to the
        /// event's row.
        /// </summary>
        private static bool IsNearbyImageOperation(EventRecord eventRecord, OperationRecord operation)
        {
            if (operation == null)
                return false;
            if (Math.Abs((eventRecord.Timestamp - operation.Timestamp).TotalMilliseconds) >= 2000)
                return false;
            return IsImageOperation(operation);
        }

        private static bool IsRecordingCompleted(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Completed";
        }

        private static bool IsRecordingSplit(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Split";
        }

        private static bool IsRecordingStarted(OperationRecord operation)
        {
            return operation.Service.Contains("Recording") && operation.Description == "File Started";
        }

        /// <summary>
        /// Lays details out two per row, starting at row 3. The first pair uses sheet columns 4 to
        /// 7 for the label and 8 to 14 for the value; the second uses 15 to 18 and 19 to 25. The
        /// returned row is the next empty row after an even count but the last filled row after an
        /// odd count: three details fill rows 3 and 4 and return 4, two details also return 4, and
        /// none return 3.
        /// </summary>
        private int WriteProjectDetails(ExcelWorksheet sheet, Dictionary<string, string> details)
        {
            int row = 3;
            int column = 4;
            foreach (var detail in details)
            {
                SheetSetValue(sheet, row, column, 4, detail.Key + ":");
                sheet.Cells[row, column].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                SheetSetValue(sheet, row, column + 4, 7, detail.Value);

                if (column == 4)
                {
                    column = 15;
                }
                else
                {
                    column = 4;
                    row += 1;
                }
            }
            return row;
        }

        /// <summary>
        /// Rebuilds labels and spans from the defaults on every call, so a reused instance does not
        /// carry columns from an earlier report. A deselected column keeps its entry but gets span
        /// 0, so it takes no sheet columns and the later columns shift left. Tags are appended
        /// after the base columns with span 3 and no selection entry.
        /// </summary>
        private void InitializeColumns(Dictionary<string, bool> selectedColumns, IEnumerable<string> definedTags)
        {
            ColumnWidths.Clear();
            ColumnLabels.Clear();
            ColumnWidths.AddRange(columnWidths);
            ColumnLabels.AddRange(columnLabels);
            this.selectedColumns = new bool[selectedColumns.Count];
            foreach (var item in selectedColumns)
            {
                // Keys are expected to be base labels, since the position found here indexes both
                // the selection array and the spans.
                var index = Array.IndexOf(ColumnLabels.ToArray(), item.Key);
                this.selectedColumns[index] = item.Value;
                ColumnWidths[index] = item.Value ? ColumnWidths[index] : 0;
            }
            foreach (var item in definedTags)
            {
                ColumnLabels.Add(item);
                ColumnWidths.Add(3);
            }
        }

        /// <summary>
        /// Writes one event on a single sheet row. Tag columns are first blanked and then filled
        /// from historical data found within one second of the event, matched to columns by label.
        /// Only positions 13 and up are eligible, so a historical key equal to a base label is
        /// ignored.
        /// </summary>
        private async Task AddEvent(ExcelWorksheet sheet, int row, EventRecord record, DateTimeOffset videoStartTime, IReadOnlyList<DataLog> data, TimeSpan timeZoneOffset)
        {
            if (IsColumnSelected(1))
                TableSetValue(sheet, row, 1, (record.Timestamp + timeZoneOffset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (IsColumnSelected(2))
                TableSetValue(sheet, row, 2, (record.Timestamp + timeZoneOffset).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            if (IsColumnSelected(3))
                TableSetValue(sheet, row, 3, record.ProjectPlanItem ?? "");
            if (IsColumnSelected(4))
            {
                // Trimming spaces and slashes drops the separator when one side is empty, so an
                // empty category gives just the event name.
                var logEvent = record.Category + " / " + record.EventName;
                TableSetValue(sheet, row, 4, logEvent.Trim(' ', '/'));
            }
            // Elapsed time since the current recording started; left empty when no recording is
            // running, which is marked by a start time of MinValue.
            if (IsColumnSelected(5) && videoStartTime > DateTimeOffset.MinValue)
                TableSetValue(sheet, row, 5, (record.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
            if (IsColumnSelected(12))
                TableSetValue(sheet, row, 12, GetData(data, record.Timestamp));
            
            for (int i = 13; i <= ColumnLabels.Count; i++)
                if (IsColumnSelected(i))
                    TableSetValue(sheet, row, i, string.Empty);
            
            if (historicalDataService != null)
            {
                var historicalDict = await historicalDataService.GetDefinedDataAtTime(record.Timestamp, TimeSpan.FromSeconds(1));
                foreach (var item in historicalDict)
                {
                    var col = ColumnLabels.IndexOf(item.Key) + 1;
                    if (col >= 13 && IsColumnSelected(col))
                        TableSetValue(sheet, row, col, item.Value);
                }
            }
            
            // The anomaly highlight spans sheet columns 1 to the total span, which is the whole
            // table width.
            if (record.Category.Contains("Anomaly"))
                ReportPalette.ApplyFill(sheet.Cells[row, 1, row, ColumnWidths.Sum()], ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
        }

        /// <summary>
        /// Same content as AddEvent, but each cell is merged over this row and the next; it is used
        /// when video rows are hidden. The caller advances two rows and may put image links in the
        /// second row of the channel columns, which are not written or merged here.
        /// </summary>
        private async Task AddDoubleRowEvent(ExcelWorksheet sheet, int row, EventRecord record, DateTimeOffset videoStartTime, IReadOnlyList<DataLog> data, TimeSpan timeZoneOffset)
        {
            if (IsColumnSelected(1))
                TableSetDoubleRowValue(sheet, row, 1, (record.Timestamp + timeZoneOffset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (IsColumnSelected(2))
                TableSetDoubleRowValue(sheet, row, 2, (record.Timestamp + timeZoneOffset).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            if (IsColumnSelected(3))
                TableSetDoubleRowValue(sheet, row, 3, record.ProjectPlanItem ?? "");
            if (IsColumnSelected(4))
            {
                var logEvent = record.Category + " / " + record.EventName;
                TableSetDoubleRowValue(sheet, row, 4, logEvent.Trim(' ', '/'));
            }
            if (IsColumnSelected(5) && videoStartTime > DateTimeOffset.MinValue)
                TableSetDoubleRowValue(sheet, row, 5, (record.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
            if (IsColumnSelected(12))
                TableSetDoubleRowValue(sheet, row, 12, GetData(data, record.Timestamp));
            
            for (int i = 13; i <= ColumnLabels.Count; i++)
                if (IsColumnSelected(i))
                    TableSetDoubleRowValue(sheet, row, i, string.Empty);
            
            if (historicalDataService != null)
            {
                var historicalDict = await historicalDataService.GetDefinedDataAtTime(record.Timestamp, TimeSpan.FromSeconds(1));
                foreach (var item in historicalDict)
                {
                    var col = ColumnLabels.IndexOf(item.Key) + 1;
                    if (col >= 13 && IsColumnSelected(col))
                        TableSetDoubleRowValue(sheet, row, col, item.Value);
                }
            }
            
            if (record.Category.Contains("Anomaly"))
                ReportPalette.ApplyFill(sheet.Cells[row, 1, row + 1, ColumnWidths.Sum()], ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
        }

        /// <summary>
        /// Writes a standalone image row: the label, the elapsed video time when a recording is
        /// running, and the channel link. It returns true if any cell was written, which tells
        /// WriteRows to fill in the date and time and advance.
        /// </summary>
        private bool AddImage(FileInfo file, ExcelWorksheet sheet, int row, int channel, OperationRecord record, DateTimeOffset videoStartTime)
        {
            var logLine = false;

            logLine |= WriteOperationValue(sheet, row, 4, "Captured Image", Image);
            if (videoStartTime > DateTimeOffset.MinValue)
                logLine |= WriteOperationValue(sheet, row, 5, (record.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), Image);
            logLine |= AddImageLink(file, sheet, row, channel, record);

            return logLine;
        }

        /// <summary>
        /// Writes a "ph" plus channel link in the channel column, and does nothing when that column
        /// is deselected. The photo colour uses the same condition as the key's Photo entry, so it
        /// appears only when images share the table with videos or events; it is applied even when
        /// there is no file path.
        /// </summary>
        private bool AddImageLink(FileInfo file, ExcelWorksheet sheet, int row, int channel, OperationRecord record, string service = Image)
        {
            if (!IsColumnSelected(channel + 5))
                return false;

            var logLine = false;

            if (!string.IsNullOrEmpty(record.Data))
                logLine |= WriteOperationFormula(file, sheet, row, 5 + channel, record, $"ph{channel}", service);

            if (ShowRowType(RowShowImages))
            {
                if (ShowRowType(RowShowVideos) || ShowRowType(RowShowEvents))
                {
                    ReportPalette.ApplyFill(TableMergeCells(sheet, row, 5 + channel), ReportPalette.PhotoBackground, ReportPalette.PhotoForeground);
                }
            }
            return logLine;
        }

        /// <summary>
        /// Converts a 1-based logical column to its first physical sheet column by summing the
        /// spans before it. With the default spans, column 3 starts at 2 + 3 + 1 = 6; column 1
        /// returns 1 directly.
        /// </summary>
        private int GetColumn(int headerIndex)
        {
            if (headerIndex < 2)
                return headerIndex;

            return ColumnWidths.Take(headerIndex - 1).Sum() + 1;
        }

        private bool ShowRowType(string type)
        {
            return selectedRows.ContainsKey(type) && selectedRows[type];
        }

        /// <summary>
        /// Event-tagged writes are never filtered here; only recording and image services depend on
        /// the row selection.
        /// </summary>
        private bool ShouldSkipService(string service)
        {
            if (service == VideoShortName && !ShowRowType(RowShowVideos))
                return true;
            if (service == ImageShortNameFrameGrab && !ShowRowType(RowShowImages))
                return true;
            if (service == ImageShortName && !ShowRowType(RowShowImages))
                return true;
            return false;
        }

        /// <summary>
        /// Styles the header band across the full table width and writes each selected label into
        /// its merged span. The Time label gets the zone: "UTC" when the zone id is exactly UTC,
        /// otherwise a signed standard offset such as -05:00. The sign is added by hand because the
        /// hh and mm parts of the offset are unsigned.
        /// </summary>
        private void WriteColumnHeaders(ExcelWorksheet sheet, int headerRow, TimeZoneInfo tz)
        {
            ReportPalette.ApplyColumnHeader(sheet.Cells[headerRow, 1, headerRow, ColumnWidths.Sum()]);
            sheet.Row(headerRow).Height = 25;
            
            for (int c = 0; c < ColumnLabels.Count(); c++)
            {
                if (IsColumnSelected(c + 1))
                {
                    var label = ColumnLabels.ToArray()[c];
                    if (label == "Time")
                    {
                        var sign = tz.BaseUtcOffset < TimeSpan.Zero ? "-" : "+";
                        var tzName = tz.Id == "UTC" ? tz.Id : $"{sign}{tz.BaseUtcOffset:hh\\:mm}";
                        label = label + " (" + tzName + ")";
                    }
                    TableSetValue(sheet, headerRow, c + 1, label);
                }
            }
        }

        /// <summary>
        /// Gives every physical column, up to one past the table width, a width of 5, so a logical
        /// column with span n is 5n wide.
        /// </summary>
        private void WriteColumnWidths(ExcelWorksheet sheet)
        {
            for (int i = 0; i <= ColumnWidths.Sum(); i++)
                sheet.Column(i + 1).Width = 5;
        }

        /// <summary>
        /// Writes the colour legend two rows below the details and returns its row. Legend entries
        /// sit at fixed sheet columns, independent of the table spans, and each appears only when
        /// its row type is shown.
        /// </summary>
        private int WriteKey(ExcelWorksheet sheet, int headerRow)
        {
            headerRow += 2;
            SheetMergeCells(sheet, headerRow, 4, 4).Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            SheetSetValue(sheet, headerRow, 4, 4, "Key:");
            if (ShowRowType(RowShowVideos))
            {
                ReportPalette.ApplyFill(SheetMergeCells(sheet, headerRow, 8, 3), ReportPalette.VideoBackground, ReportPalette.VideoForeground);
                SheetSetValue(sheet, headerRow, 8,  3, "New Video");
            }
            if (ShowRowType(RowShowEvents))
            {
                ReportPalette.ApplyFill(SheetMergeCells(sheet, headerRow, 12, 3), ReportPalette.AnomalyBackground, ReportPalette.AnomalyForeground);
                SheetSetValue(sheet, headerRow, 12, 3, "Anomaly");
            }
            if (ShowRowType(RowShowImages))
            {
                if (ShowRowType(RowShowVideos) || ShowRowType(RowShowEvents))
                {
                    var merge = SheetMergeCells(sheet, headerRow, 16, 3);
                    merge.Merge = true;
                    ReportPalette.ApplyFill(merge, ReportPalette.PhotoBackground, ReportPalette.PhotoForeground);
                    SheetSetValue(sheet, headerRow, 16, 3, "Photo");
                }
            }
            return headerRow;
        }

        /// <summary>
        /// Writes a HYPERLINK formula whose target is record.Data expressed relative to the
        /// workbook's folder; for example, a workbook in C:\r with Data "media\a.mp4" gives
        /// "media\a.mp4". It returns true only when the link was written.
        /// </summary>
        private bool WriteOperationFormula(FileInfo file, ExcelWorksheet sheet, int row, int col, OperationRecord record, string linkText, string service)
        {
            if (!IsColumnSelected(col))
                return false;
            if (ShouldSkipService(service))
                return false;
            var parentDirectory = file.DirectoryName ?? file.FullName;
            var fullImagePath = Path.Combine(parentDirectory, record.Data ?? string.Empty);
            var relativePath = Path.GetRelativePath(parentDirectory, fullImagePath);
            TableSetHyperlink(sheet, row, col, relativePath, linkText);
            return true;
        }

        /// <summary>
        /// Returns whether the value was written, so callers can OR the results into logLine.
        /// </summary>
        private bool WriteOperationValue(ExcelWorksheet sheet, int row, int col, string value, string service)
        {
            if (!IsColumnSelected(col))
                return false;
            if (ShouldSkipService(service))
                return false;
            TableSetValue(sheet, row, col, value);
            return true;
        }

        /// <summary>
        /// Merges three time-ordered streams into sheet rows, starting at startRow. Each pass takes
        /// the earliest item: a data log wins ties, an event wins ties against an operation, and an
        /// event also goes before an image operation up to two seconds earlier, so that image joins
        /// the event's row. Video state (the start time and the stopping flag) carries across
        /// passes, so event and image rows can show elapsed recording time.
        /// </summary>
        private async Task WriteRows(FileInfo file, ExcelWorksheet sheet, IReadOnlyList<EventRecord> events, IReadOnlyList<OperationRecord> operations, IReadOnlyList<DataLog> data, TimeSpan timeZoneOffset, int startRow)
        {
            var row = startRow;
            var dataIndex = 0;
            var eventIndex = 0;
            var operationIndex = 0;
            // Data logs become rows of their own only when the Data row type is shown; otherwise
            // they only feed the Raw Data column.
            var isDataInline = ShowRowType(RowShowData);
            // Operations with the same description within this tolerance share one sheet row.
            var operationTimeTolerance = TimeSpan.FromSeconds(1);

            var videoStartTime = DateTimeOffset.MinValue;
            // Set by a recording completion. The next event or operation clears the start time, so
            // the stop row itself still shows elapsed time.
            var stopping = false;
            // Description and time of the last operation that produced a row; used for row sharing
            // and for the five-second highlight test.
            var lastDescription = string.Empty;
            var lastTimestamp = DateTimeOffset.MinValue;

            // An exhausted list reports MaxValue as its time, so it never wins a comparison.
            while (eventIndex < events.Count || operationIndex < operations.Count || (isDataInline && dataIndex < data.Count))
            {
                var record = eventIndex < events.Count ? events[eventIndex] : null;
                var currentOperation = operationIndex < operations.Count ? operations[operationIndex] : null;
                var eventTime = record?.Timestamp ?? DateTimeOffset.MaxValue;
                var operationTime = currentOperation?.Timestamp ?? DateTimeOffset.MaxValue;
                var foundValue = false;

                if (isDataInline)
                {
                    var dataLog = dataIndex < data.Count ? data[dataIndex] : null;
                    var dataTime = dataLog?.Timestamp ?? DateTimeOffset.MaxValue;
                    // Ties go to the data row, so a data log with the same time as an event is
                    // written above it.
                    if (dataTime <= eventTime && dataTime <= operationTime && dataLog != null)
                    {
                        if (IsColumnSelected(1))
                            TableSetValue(sheet, row, 1, (dataLog.Timestamp + timeZoneOffset).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        if (IsColumnSelected(2))
                            TableSetValue(sheet, row, 2, (dataLog.Timestamp + timeZoneOffset).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        // Columns 3 to 11 are blanked; tag columns are not written on data rows.
                        for (var i = 3; i <= 11; i++)
                            if (IsColumnSelected(i))
                                TableSetValue(sheet, row, i, string.Empty);
                        if (IsColumnSelected(12))
                            TableSetValue(sheet, row, 12, GetData(data, dataLog.Timestamp));
                        row++;
                        dataIndex++;
                        continue;
                    }
                }

                // The event is chosen when it is not later than the next operation, or when that
                // operation is a nearby image that should join the event's row.
                if (record != null && (eventTime <= operationTime || IsNearbyImageOperation(record, currentOperation)) && record != null)
                {
                    // && binds tighter than ||. The event is therefore skipped when its severity
                    // is not shown (NotApplicable also passes with "NA"), or when the Anomaly
                    // filter is on and the combined category and name text does not contain
                    // "anomaly" in any case.
                    if (!ShowRowType(record.Severity.ToString()) && !(record.Severity == Severity.NotApplicable && ShowRowType("NA")) || ShowRowType("Anomaly") && !(record.Category + record.EventName).Contains("Anomaly", StringComparison.InvariantCultureIgnoreCase))
                    {
                        eventIndex++;
                        continue;
                    }

                    // A recording stopped earlier, so this event is outside any recording and
                    // shows no video time.
                    if (stopping)
                    {
                        videoStartTime = DateTimeOffset.MinValue;
                        stopping = false;
                    }

                    // Without video rows, events take two sheet rows so images can sit under the
                    // event.
                    var doubleRow = !ShowRowType(RowShowVideos);

                    if (ShowRowType(RowShowEvents))
                    {
                        if (doubleRow)
                        {
                            await AddDoubleRowEvent(sheet, row, record, videoStartTime, data, timeZoneOffset);
                        }
                        else
                        {
                            await AddEvent(sheet, row, record, videoStartTime, data, timeZoneOffset);
                        }
                        foundValue = true;

                        // Consumes every image operation within two seconds of the event. In the
                        // two-row layout the first row gets a "vid" link and the second row a "ph"
                        // link, both to the same file; in the one-row layout only the photo link
                        // is written.
                        while (operationIndex < operations.Count && IsNearbyImageOperation(record, operations[operationIndex]))
                        {
                            var nearbyOperation = operations[operationIndex];
                            var channel = GetChannelIndex(nearbyOperation);
                            if (doubleRow)
                            {
                                WriteOperationFormula(file, sheet, row, 5 + channel, nearbyOperation, $"vid{channel}", EventShortName);
                                AddImageLink(file, sheet, row + 1, channel, nearbyOperation, EventShortName);
                            }
                            else
                            {
                                AddImageLink(file, sheet, row, channel, nearbyOperation, EventShortName);
                            }
                            operationIndex++;
                        }
                    }

                    // Filtered or hidden events are consumed without moving the row. Images near a
                    // hidden event stay in the list and are written later as their own operation
                    // rows.
                    eventIndex++;
                    if (foundValue)
                    {
                        row++;
                        if (doubleRow)
                            row++;
                    }
                }
                else if (currentOperation != null)
                {
                    // Steps back onto the previous row when this operation repeats the last
                    // written description within one second. For example, two channels starting
                    // 0.3 s apart land on one row, each in its own channel column.
                    if (lastDescription == currentOperation.Description && currentOperation.Timestamp - lastTimestamp < operationTimeTolerance)
                        row--;

                    var logLine = false;
                    var channel = GetChannelIndex(currentOperation);
                    var serviceName = GetServiceName(currentOperation);

                    if (IsRecordingCompleted(currentOperation))
                    {
                        logLine |= WriteOperationValue(sheet, row, 4, "Stopped " + serviceName, VideoShortName);
                        if (videoStartTime > DateTimeOffset.MinValue)
                            logLine |= WriteOperationValue(sheet, row, 5, (currentOperation.Timestamp - videoStartTime).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture), VideoShortName);
                        logLine |= WriteOperationFormula(file, sheet, row, 5 + channel, currentOperation, $"vid{channel}", VideoShortName);
                        // Keeps the start time for this row's elapsed time; whichever record comes
                        // next clears it.
                        stopping = true;
                    }
                    else if (stopping)
                    {
                        // Any later operation after a stop ends the recording period.
                        videoStartTime = DateTimeOffset.MinValue;
                        stopping = false;
                    }

                    if (IsRecordingStarted(currentOperation) || IsRecordingSplit(currentOperation))
                    {
                        // Set even when video rows are hidden, so event and image rows still get
                        // elapsed times.
                        videoStartTime = currentOperation.Timestamp;
                        if (ShowRowType(RowShowVideos))
                        {
                            var action = IsRecordingStarted(currentOperation) ? "Started" : "Split";
                            
                            logLine |= WriteOperationValue(sheet, row, 4, action + " " + serviceName, VideoShortName);
                            logLine |= WriteOperationValue(sheet, row, 5, "00:00:00", VideoShortName);
                            logLine |= WriteOperationFormula(file, sheet, row, 5 + channel, currentOperation, $"vid{channel}", VideoShortName);
                            
                            if (logLine)
                            {
                                // The row is coloured as a new video when it comes more than five
                                // seconds after the last written operation. A second channel
                                // starting moments later shares that row, which is already
                                // coloured.
                                if (videoStartTime == DateTimeOffset.MinValue || currentOperation.Timestamp - lastTimestamp > TimeSpan.FromSeconds(5))
                                {
                                    ReportPalette.ApplyFill(sheet.Cells[row, 1, row, ColumnWidths.Sum()], ReportPalette.VideoBackground, ReportPalette.VideoForeground);
                                }
                            }
                        }
                    }
                    
                    // Still and framegrab operations go through AddImage, which applies the Images
                    // filter.
                    if (IsImageOperation(currentOperation))
                        logLine |= AddImage(file, sheet, row, channel, currentOperation, videoStartTime);
                        
                    // Date, time, raw data and tag values are written only when some operation
                    // cell was written, so filtered operations leave no row.
                    if (logLine)
                    {
                        if (IsColumnSelected(1))
                            TableSetValue(sheet, row, 1, (currentOperation.Timestamp + timeZoneOffset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        if (IsColumnSelected(2))
                            TableSetValue(sheet, row, 2, (currentOperation.Timestamp + timeZoneOffset).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                        if (IsColumnSelected(3))
                            TableSetValue(sheet, row, 3, string.Empty);
                        if (IsColumnSelected(12))
                            TableSetValue(sheet, row, 12, GetData(data, currentOperation.Timestamp));
                        
                        for (int ch = 13; ch <= ColumnLabels.Count; ch++)
                            if (IsColumnSelected(ch))
                                TableSetValue(sheet, row, ch, string.Empty);
                        
                        if (historicalDataService != null)
                        {
                            var historicalDict = await historicalDataService.GetDefinedDataAtTime(currentOperation.Timestamp, TimeSpan.FromSeconds(1));
                            foreach (var item in historicalDict)
                            {
                                var col = ColumnLabels.IndexOf(item.Key) + 1;
                                if (col >= 13 && IsColumnSelected(col))
                                    TableSetValue(sheet, row, col, item.Value);
                            }
                        }
                        
                        // Only operations that produced a row update these, so row sharing
                        // compares against the last visible row.
                        lastDescription = currentOperation.Description;
                        lastTimestamp = currentOperation.Timestamp;
                        row += 1;
                    }
                    else if (lastDescription == currentOperation.Description && currentOperation.Timestamp - lastTimestamp < operationTimeTolerance)
                        row++;
                    operationIndex++;
                }
            }
        }
        /// <summary>
        /// Puts the first title in row 1 and the second in row 2, each merged over sheet columns 2
        /// to 26 and centred; further titles are ignored.
        /// </summary>
        private void WriteTitles(ExcelWorksheet sheet, IEnumerable<string> titles)
        {
            var titlesArray = titles.ToArray();
            if (titlesArray.Length > 0)
            {
                SheetSetValue(sheet, 1, 2, 25, titlesArray[0]);
                var cell = sheet.Cells[1, 2];
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Font.Size = 24;
                cell.Style.Font.Bold = true;
            }
            if (titlesArray.Length > 1)
            {
                SheetSetValue(sheet, 2, 2, 25, titlesArray[1]);
                var cell = sheet.Cells[2, 2];
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Font.Size = 18;
                cell.Style.Font.Bold = true;
            }
        }

        /// <summary>
        /// Takes physical sheet columns, unlike the Table helpers, which take logical columns; the
        /// value goes into the top-left cell of the merge.
        /// </summary>
        private void SheetSetValue(ExcelWorksheet sheet, int row, int column, int colSpan, string value)
        {
            SheetMergeCells(sheet, row, column, colSpan);
            sheet.SetValue(row, column, value);
        }

        private void SheetSetFormula(ExcelWorksheet sheet, int row, int column, int colSpan, string formula)
        {
            SheetMergeCells(sheet, row, column, colSpan).Formula = formula;
        }

        /// <summary>
        /// A span of 1 returns the single cell without merging.
        /// </summary>
        private ExcelRange SheetMergeCells(ExcelWorksheet sheet, int row, int column, int colSpan)
        {
            var range = sheet.Cells[row, column, row, column + colSpan - 1];
            if (colSpan > 1)
                range.Merge = true;
            return range;
        }

        /// <summary>
        /// Any exception, such as one for a non-positive column, is swallowed, so one bad cell does
        /// not stop the report.
        /// </summary>
        private void TableSetValue(ExcelWorksheet sheet, int row, int column, string value)
        {
            try
            {
                var cell = TablePrepareCell(sheet, row, column);
                sheet.SetValue(cell.Address, value);
            }
            catch
            {
            }
        }

        private void TableSetDoubleRowValue(ExcelWorksheet sheet, int row, int column, string value)
        {
            try
            {
                var cell = TablePrepareDoubleCell(sheet, row, column);
                sheet.SetValue(cell.Address, value);
            }
            catch
            {
            }
        }

        private void TableSetFormula(ExcelWorksheet sheet, int row, int column, string formula)
        {
            try
            {
                TablePrepareCell(sheet, row, column).Formula = formula;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an Excel HYPERLINK formula; the cell shows the text and opens the path.
        /// </summary>
        private void TableSetHyperlink(ExcelWorksheet sheet, int row, int column, string hyperlink, string text)
        {
            try
            {
                TablePrepareCell(sheet, row, column).Formula = $"HYPERLINK(\"{hyperlink}\", \"{text}\")";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges the logical column's span on one row and returns its first cell, where the value
        /// is written.
        /// </summary>
        private ExcelRange TablePrepareCell(ExcelWorksheet sheet, int row, int column)
        {
            if (column <= 0)
                throw new ArgumentException("Column must be 1 or greater");
            var col = GetColumn(column);
            var colSpan = ColumnWidths[column - 1];
            if (colSpan > 1)
                sheet.Cells[row, col, row, col + colSpan - 1].Merge = true;
            return sheet.Cells[row, col];
        }

        /// <summary>
        /// Merges the span across this row and the next and aligns it to the top, so two-row events
        /// read from the first line; a span of 1 stays a single cell.
        /// </summary>
        private ExcelRange TablePrepareDoubleCell(ExcelWorksheet sheet, int row, int column)
        {
            if (column <= 0)
                throw new ArgumentException("Column must be 1 or greater");
            var col = GetColumn(column);
            var colSpan = ColumnWidths[column - 1];
            if (colSpan > 1)
                sheet.Cells[row, col, row + 1, col + colSpan - 1].Merge = true;
            var cell = sheet.Cells[row, col];
            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
            return cell;
        }

        /// <summary>
        /// Returns the whole span rather than its first cell, so a fill covers every merged column.
        /// </summary>
        private ExcelRange TableMergeCells(ExcelWorksheet sheet, int row, int column)
        {
            if (column <= 0)
                throw new ArgumentException("Column must be 1 or greater");
            var col = GetColumn(column);
            var colSpan = ColumnWidths[column - 1];
            var cell = sheet.Cells[row, col, row, col + colSpan - 1];
            if (colSpan > 1)
                cell.Merge = true;
            return cell;
        }

        /// <summary>
        /// Columns past the selection array, such as defined tags, count as selected.
        /// </summary>
        private bool IsColumnSelected(int column)
        {
            if (column <= 0)
                throw new ArgumentException("Column must be 1 or greater");
            return column > selectedColumns.Length || selectedColumns[column - 1];
        }
    }
}
