/*
 * Writes messages to the Windows Application event log under a configurable source, filtered by a
 * global verbosity level. The first write that fails for lack of a registered source or permission
 * clears HasPermission and retries once through the Application source; after that, WriteEntry
 * uses that source directly. The class-name overloads prefix Source to the caller's names and go
 * through WriteCustomEntry. When that write fails, WriteCustomEntry falls back to WriteEntry, with
 * the source name folded into the message.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Security;
using System.Windows.Threading;

namespace SoldeNia.WPF.Shared.EventLogs;

public static class EventLogService
{
    private static string Source { get; set; } = "SoldeNia DVR+";
    private static bool HasPermission { get; set; } = true;
    /// <summary>
    /// Messages are written only when their verbosity is at most this value; for example, with
    /// Verbosity 1, a call that passes verbosity 2 is dropped before any work is done.
    /// </summary>
    private static int Verbosity { get; set; } = 1;

    public static void SetSource(string source) => Source = source;

    public static void SetVerbosity(int value) => Verbosity = value;

    public static void WriteEntry(string message, EventLogEntryType severity = EventLogEntryType.Information, int verbosity = 1)
    {
        if (Verbosity < verbosity) return;
        Write(message, severity);
    }

    // Kept apart from WriteEntry so that a call dropped by Verbosity never loads the WPF dispatcher.
    private static void Write(string message, EventLogEntryType severity)
    {
        string source = HasPermission ? Source : "Application";
        // CurrentDispatcher belongs to the calling thread and is created if needed, so Invoke runs
        // the write synchronously on that same thread.
        Dispatcher.CurrentDispatcher.Invoke(() =>
        {
            using var eventLog = new EventLog("Application") { Source = source };
            bool useFallback = false;

            try
            {
                eventLog.WriteEntry(message, severity);
            }
            catch (SecurityException)
            {
                // No event log source and doesn't have permission to register one, therefore we just fall back to using an existing source
                if (!HasPermission) return;
                HasPermission = false; // Set the permission flag to false so that the app doesn't keep trying to use a non-existent event log source
                source = "Application";
                useFallback = true;
            }
            catch (EventLogException)
            {
                // This is the same fallback as for SecurityException; only a failure while
                // HasPermission is still true triggers the retry.
                if (!HasPermission) return;
                HasPermission = false;
                source = "Application";
                useFallback = true;
            }
            catch (InvalidOperationException)
            {
                if (!HasPermission) return;
                HasPermission = false;
                source = "Application";
                useFallback = true;
            }
            catch { return; }

            // Reaching here means either the write succeeded or the first handled failure
            // occurred; any other exception has already returned without a retry.
            if (!useFallback) return;

            // Use the application event log to ensure there is a log entry to fallback to
            try
            {
                EventLog.WriteEntry("Application", message, severity);
            }
            catch (SecurityException) { }
            catch (EventLogException) { }
            catch (InvalidOperationException) { }
        });
    }

    public static void WriteCustomEntry(string source, string message, EventLogEntryType severity = EventLogEntryType.Information, int verbosity = 1)
    {
        if (Verbosity < verbosity) return;
        WriteCustom(source, message, severity, verbosity);
    }

    // Kept apart from WriteCustomEntry for the same reason as Write.
    private static void WriteCustom(string source, string message, EventLogEntryType severity, int verbosity)
    {
        Dispatcher.CurrentDispatcher.Invoke(() =>
        {
            try
            { EventLog.WriteEntry(source, message, severity); }
            catch (SecurityException) { WriteEntry(source + "\n" + message, severity, verbosity); }
            catch (EventLogException) { WriteEntry(source + "\n" + message, severity, verbosity); }
            catch (InvalidOperationException) { WriteEntry(source + "\n" + message, severity, verbosity); }
        });
    }

    public static void WriteEntry(string className, string message, EventLogEntryType severity = EventLogEntryType.Information, int verbosity = 1) => WriteCustomEntry(Source + ":" + className, message, severity, verbosity);

    public static void WriteEntry(string className, string methodName, string message, EventLogEntryType severity = EventLogEntryType.Information, int verbosity = 1) => WriteCustomEntry($"{Source}:{className}:{methodName}", message, severity, verbosity);
}
