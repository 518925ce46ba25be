/*
 * Reads a video file's duration through an MPlatform file object and returns it as an already
 * completed task, since all the work runs synchronously. A missing or empty path gives zero, and
 * an exception gives whatever duration was read before it failed.
 */
using MPLATFORMLib;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Media;

public class MFileMetaDataService : IVideoMetadataService
{
    public Task<TimeSpan?> GetDurationAsync(string videoPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
        {
            return Task.FromResult<TimeSpan?>(TimeSpan.Zero);
        }

        MFileClass fin = new();
        double dblDur = 0;
        try
        {
            fin.FileNameSet(videoPath, "");
            fin.FilePlayStart();
            fin.FilePlayStop(0.0);
            // The third out value is taken as the length in seconds; it is read only after
            // playback has been started and stopped.
            fin.FileInOutGet(out _, out _, out dblDur);
            fin.ObjectClose();
            fin = null;
        }
        catch
        {
            // dblDur stays 0 unless FileInOutGet completed, so an error in an earlier call yields
            // TimeSpan.Zero.
            return Task.FromResult<TimeSpan?>(TimeSpan.FromSeconds(dblDur));
        }

        return Task.FromResult<TimeSpan?>(TimeSpan.FromSeconds(dblDur));
    }
}
