/*
 * Produces 160x90 thumbnails from the start of a video through MPlatform and
 * MedialooksFrameConverter. The source is either an MPlatform file object fixed when the service
 * is constructed or a path given on each call. For the stored object, the path it holds is first
 * checked on disk, and any failure while fetching or converting gives null.
 */
using MPLATFORMLib;
using SoldeNia.WPF.Shared.Abstractions;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// Retrieve thumbnail using medialooks library
/// </summary>
namespace SoldeNia.WPF.Shared.Medialooks;

public class MedialooksThumbnailService : IThumbnailService
{
    private readonly MFileClass mFile;
    private readonly DateTime timecode;

    /// <summary>
    /// Leaves mFile null, so the parameterless GetThumbnailAsync always returns null.
    /// </summary>
    public MedialooksThumbnailService()
    {

    }

    public MedialooksThumbnailService(System.IO.FileInfo file)
    {
        mFile = new MFileClass();
        mFile.FileNameSet(file.FullName, "");
    }

    public MedialooksThumbnailService(MFileClass mFile)
    {
        this.mFile = mFile;
    }

    public MedialooksThumbnailService(MFileClass mFile, DateTime timecode)
    {
        this.mFile = mFile;
        this.timecode = timecode;
    }

    /// <summary>
    /// The chained constructor creates the file object first, and the path is assigned to it
    /// afterwards.
    /// </summary>
    public MedialooksThumbnailService(System.IO.FileInfo file, DateTime timecode)
        : this(new MFileClass(), timecode)
    {
        mFile?.FileNameSet(file.FullName, "");
    }

    public async Task<System.Drawing.Bitmap> GetThumbnailAsync()
    {
        if (mFile == null)
        {
            return null;
        }

        // The path is read back from the file object, so a service built from an existing
        // MFileClass is checked against whatever name that object holds.
        mFile.FileNameGet(out var fileName);

        if (new System.IO.FileInfo(fileName).Exists)
        {
            try
            {
                MFrame mFrame = null;
                // Fetches the frame at offset 0 into mFrame, which the converter then scales to
                // 160x90.
                mFile.FileFrameGet(0, 0, out mFrame);
                var thumbnail = MedialooksFrameConverter.MFrame2Bitmap(ref mFrame, out _, 160, 90);
                MedialooksFrameConverter.ReleaseComObj(mFrame);

                return thumbnail;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds and releases its own file object and frame on each call instead of using the stored
    /// one. The path is not checked here, and errors are not caught, so they reach the caller.
    /// </summary>
    public async Task<System.Drawing.Bitmap> GetThumbnailAsync(string videoPath, System.Threading.CancellationToken ct = default)
    {
        var mFile = new MFileClass();
        MFrame mFrame = null;
        try
        {
            mFile.FileNameSet(videoPath, "");
            mFile.FileFrameGet(0, 0, out mFrame);
            return MedialooksFrameConverter.MFrame2Bitmap(ref mFrame, out _, 160, 90);
        }
        finally
        {
            MedialooksFrameConverter.ReleaseComObj(mFrame);
            Marshal.ReleaseComObject(mFile);
        }
    }
}
