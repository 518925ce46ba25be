/*
 * Wraps another ILogger so that each entry is written as a timestamp, a comma and the caller's
 * text, forming CSV-style lines. The single-argument LogAsync resolves operationlog.csv in
 * InspectionDirectory and does nothing while that directory is unset. The two-argument overload
 * adds the timestamp and runs the attempt loop, bounded by one second on the time source. The same
 * time source supplies every timestamp.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.WPF.Infrastructure.Logging;

/// <summary>
/// Wrapper around the base <see cref="Logging.ILogger"/> that provides timestamped logging
/// for all operations within the application. Automatically prepends timestamps to log entries
/// and retries failed logging attempts for up to one second.
/// Includes ITimeSource dependency for consistent time formatting and handling.
/// </summary>
public class OperationLogger : Logging.ILogger
{
    /// <summary>
    /// Receives the finished, timestamped line and performs the actual write; this class never
    /// touches the file itself.
    /// </summary>
    private readonly Logging.ILogger logger;
    /// <summary>
    /// Read both for the loop deadline and for each line's timestamp, so a substituted clock
    /// controls both.
    /// </summary>
    private readonly ITimeSourceService timeSource;

    /// <summary>
    /// Initializes a new instance of the <see cref="OperationLogger"/> class.
    /// </summary>
    /// <param name="logger">The underlying logger to use for actual file operations.</param>
    /// <param name="timeSource">The time source service for consistent timestamping.</param>
    public OperationLogger(Logging.ILogger logger, ITimeSourceService timeSource)
    {
        this.logger = logger;
        this.timeSource = timeSource;
    }

    /// <summary>
    /// Gets or sets the directory for operation logs. When set, log entries are written to
    /// <c>operationlog.csv</c> in this directory.
    /// </summary>
    public DirectoryInfo InspectionDirectory { get; set; }

    /// <summary>
    /// Gets the operation log file based on the current inspection directory.
    /// </summary>
    /// <returns>A <see cref="FileInfo"/> for the operation log, or <c>null</c> if
    /// <see cref="InspectionDirectory"/> is not set.</returns>
    public FileInfo GetFile()
    {
        if (InspectionDirectory != null)
        {
            // The path is rebuilt on each call, so changing InspectionDirectory redirects the next
            // entry without any other step.
            return new FileInfo(Path.Combine(InspectionDirectory.FullName, "operationlog.csv"));
        }

        return null;
    }

    /// <summary>
    /// Logs an operation with automatic timestamp insertion. Retries until successful or 1 second elapsed.
    /// </summary>
    /// <param name="data">The operation data to log.</param>
    /// <returns>A task that represents the log operation.</returns>
    /// <remarks>
    /// Formats timestamp using invariant culture with format <c>yyyy-MM-dd HH:mm:ss.fff</c>.
    /// Continuously retries with 100ms delays until success or 1 second elapsed.
    /// </remarks>
    public Task LogAsync(string data)
    {
        // When no directory is set, the entry is dropped silently and the returned task has
        // already completed.
        if (InspectionDirectory == null)
        {
            return Task.CompletedTask;
        }

        var file = GetFile();
        if (file == null)
        {
            return Task.CompletedTask;
        }

        return LogAsync(data, file);
    }

    /// <summary>
    /// Logs an operation with automatic timestamp insertion to a specific file using the OperationLogger's retry policy.
    /// </summary>
    /// <param name="data">The operation data to log.</param>
    /// <param name="file">The file to write the log entry to.</param>
    /// <returns>A task that represents the log operation.</returns>
    /// <remarks>
    /// Retries until successful or 1 second elapsed, prepends a formatted timestamp in format <c>yyyy-MM-dd HH:mm:ss.fff</c>
    /// to the data before delegating to the underlying <see cref="logger"/>.
    /// </remarks>
    public async Task LogAsync(string data, FileInfo file)
    {
        // The deadline is fixed from this first reading. For example, a start of 12:00:00.000 lets
        // attempts begin only before 12:00:01.000, and the 100 ms pauses allow at most about ten
        // attempts.
        var start = timeSource.Now();

        while (timeSource.Now() < start + TimeSpan.FromSeconds(1))
        {
            // The timestamp is taken per attempt, so a repeated line carries the time of that
            // attempt rather than of the first call. Invariant culture keeps the format fixed
            // whatever the user's locale.
            var lineWithTimestamp = $"{timeSource.Now().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)},{data}";
            var task = logger.LogAsync(lineWithTimestamp, file);
            // Awaiting a faulted task throws: the fault is caught so that task.Exception decides
            // whether to retry.
            try
            {
                await task;
            }
            catch (Exception)
            {
            }

            if (task.Exception == null)
            {
                return;
            }

            // The loop condition is checked again after this pause, so a pause that crosses the
            // deadline ends the loop without another attempt.
            await Task.Delay(100);
        }
    }
}
