/*
 * Samples relay notifications while the recorder is recording and stores them in the project's
 * data logs. At most one entry is buffered per 200 ms, and the buffer is written as a batch at
 * most once per second. A stop in recording writes whatever is left. The notification handler and
 * the recording-changed handler share the concurrent bag, and each writes a copy taken before the
 * bag is cleared.
 */
using System;
using System.Collections.Concurrent;
using SoldeNia.WPF.Infrastructure;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;
namespace SoldeNia.WPF.Features.DataLogging
{
    public class InspectionDataLoggingService
    {
        /// <summary>
        /// Minimum gap between buffered entries. With notifications every 50 ms, those at 0, 200
        /// and 400 ms are kept and the ones in between are dropped.
        /// </summary>
        private readonly TimeSpan logInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Minimum gap between batch writes to projectContext.DataLogs.
        /// </summary>
        private readonly TimeSpan writeInterval = TimeSpan.FromSeconds(1);
        private readonly IRecorder multiChannelRecorder;
        private readonly IProjectContext projectContext;
        private readonly ITimeSourceService timeSourceService;
        private readonly ConcurrentBag<DataLog> toLog;
        /// <summary>
        /// Starts at construction time, so no entry is taken in the first 200 ms.
        /// </summary>
        private DateTime lastLog;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first buffered entry is written at once.
        /// </summary>
        private DateTime lastWrite;
        public InspectionDataLoggingService(
            IRecorder multiChannelRecorder,
            IProjectContext projectContext,
            INotifier dataRelayService,
            ITimeSourceService timeSourceService)
        {
            lastLog = DateTime.Now;
            toLog = [];
            dataRelayService.Notify += ReceiveNotification;
            // Entries still buffered when a recording stops are written with that recording.
            multiChannelRecorder.IsRecordingChanged += async (_, isRecording) =>
            {
                if (isRecording || toLog.IsEmpty)
                {
                    return;
                }

                // ConcurrentBag keeps no order, so the batch is not necessarily in arrival order.
                DataLog[] remaining = toLog.ToArray();
                toLog.Clear();
                await projectContext.DataLogs.AddRangeAsync(remaining);
            };
            this.multiChannelRecorder = multiChannelRecorder;
            this.projectContext = projectContext;
            this.timeSourceService = timeSourceService;
        }
        private async void ReceiveNotification(object? sender, NotifyEventArgs e)
        {
            if (!multiChannelRecorder.IsRecording)
            {
                return;
            }

            // The throttle runs on the local clock, while each entry's timestamp comes from
            // timeSourceService.
            if (DateTime.Now < lastLog + logInterval)
            {
                return;
            }

            lastLog = DateTime.Now;
            toLog.Add(new DataLog(timeSourceService.Now(), e.Message.TrimEnd()));

            // The entry is already in the bag, so an entry that arrives before the write interval
            // ends waits for a later write or for the recording stop.
            if (DateTime.Now < lastWrite + writeInterval)
            {
                return;
            }

            lastWrite = DateTime.Now;
            DataLog[] currentToLog = toLog.ToArray();
            toLog.Clear();
            await projectContext.DataLogs.AddRangeAsync(currentToLog);
        }
    }
}
