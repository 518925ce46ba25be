/*
 * Links recording to file logging: when the recorder starts, DataLogger points DataLoggingService
 * at "datalog.csv" inside the current base directory, and when recording stops it stops the
 * service. The base directory is read through a delegate on every use, so a changed directory is
 * picked up at the next recording start.
 */
using System;
using System.IO;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Features.DataLogging
{
    public class DataLogger
    {
        private readonly DataLoggingService dataLoggingService;
        private readonly Func<string?> getBaseDirectory;
        public DataLogger(IRecorder multiChannelRecorder,
                          Func<string?> getBaseDirectory,
                          DataLoggingService dataLoggingService)
        {
            multiChannelRecorder.IsRecordingChanged += OnIsRecordingChanged;
            this.getBaseDirectory = getBaseDirectory;
            this.dataLoggingService = dataLoggingService;
        }
        public FileInfo? GetFile()
        {
            // Returns null when the delegate gives null or empty. The delegate is called a second
            // time to build the path, with a null fallback for that second call.
            if (!string.IsNullOrEmpty(getBaseDirectory()))
            {
                return new FileInfo(Path.Combine(getBaseDirectory() ?? string.Empty, "datalog.csv"));
            }
            else
            {
                return null;
            }
        }
        private void OnIsRecordingChanged(object? sender, bool e)
        {
            if (e)
            {
                string? logDestinationPath = GetFile()?.FullName;
                // With no base directory the start is skipped, and the service keeps whatever
                // logging state it already had.
                if (string.IsNullOrEmpty(logDestinationPath))
                {
                    return;
                }
                dataLoggingService.StartLogging(logDestinationPath);
            }
            else
            {
                // Stop is sent on every false notification, whether or not logging was started.
                dataLoggingService.StopLogging();
            }
        }
    }
}
