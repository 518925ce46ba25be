/*
 * Turns relay notifications into lines in a log file. Every notification raises DataReceived.
 * Between StartLogging and StopLogging, each notification is also appended through the logger as
 * "yyyy-MM-dd HHmmss.fff,message", and DataLogged then reports the file. StopLogging only clears
 * the flag, so Path keeps the last value.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.WPF.Features.DataLogging
{
    public class DataLoggingService
    {
        public event EventHandler<FileInfo>? DataLogged;
        public event EventHandler? DataReceived;
        private readonly ILogger logger;
        private readonly ITimeSourceService timeSourceService;
        public DataLoggingService(INotifier dataRelayService, ILogger logger, ITimeSourceService timeSourceService)
        {
            // Handlers run in the order they subscribed, so DataReceived fires for every
            // notification, even while not logging, and before the file write is queued.
            dataRelayService.Notify += (s, _) => DataReceived?.Invoke(s, EventArgs.Empty);
            dataRelayService.Notify += ReceiveNotification;
            this.logger = logger;
            this.timeSourceService = timeSourceService;
        }
        public bool IsLogging { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public void StartLogging(string parsedPath)
        {
            if (string.IsNullOrEmpty(parsedPath))
            {
                throw new ArgumentException($"'{nameof(parsedPath)}' cannot be null or empty.", nameof(parsedPath));
            }

            Path = parsedPath;
            IsLogging = true;
        }
        public void StopLogging() => IsLogging = false;
        private void ReceiveNotification(object? sender, NotifyEventArgs e)
        {
            // A relative path is ignored without any error, so only fully qualified paths are ever
            // written.
            if (string.IsNullOrEmpty(Path) || !IsLogging) { return; }

            if (!System.IO.Path.IsPathFullyQualified(Path)) { return; }

            var logFile = new FileInfo(Path);
            // The missing directory is created synchronously, before the write is queued, so
            // LogAsync gets an existing folder.
            if (!(logFile.Directory?.Exists ?? false))
            {
                logFile.Directory?.Create();
            }

            // The handler returns before the write finishes. DataLogged is raised from a
            // thread-pool thread once LogAsync completes.
            Task.Run(async () =>
            {
                // This timestamp layout is the compact form DataLog.TryParse accepts. TrimEnd
                // drops trailing whitespace and newlines from the message.
                await logger.LogAsync(@$"{timeSourceService.Now():yyyy-MM-dd HHmmss.fff},{e.Message.TrimEnd()}", logFile);
                DataLogged?.Invoke(sender, logFile);
            });
        }
    }
}
