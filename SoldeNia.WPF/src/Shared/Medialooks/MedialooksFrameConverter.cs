/*
 * Turns a decoded MPlatform frame into a System.Drawing bitmap. It wraps the frame's raw video
 * bytes as a 32-bit RGB bitmap at the frame's own width and row stride, and the first overload can
 * rescale that bitmap. Both conversions return null when creating the bitmap throws. A separate
 * helper releases COM objects.
 */
using MPLATFORMLib;
using System;
using System.Runtime.InteropServices;

namespace SoldeNia.WPF.Shared.Medialooks;

public static class MedialooksFrameConverter
{
    public static System.Drawing.Bitmap MFrame2Bitmap(ref MFrame mFrame, out M_VID_PROPS vidProps, int width = 0, int height = 0)
    {
        if (mFrame == null)
            throw new ArgumentNullException(nameof(mFrame));

        IMFrame frame = mFrame;

        frame.FrameVideoGetBytes(out var size, out var buffer);

        frame.FrameAVPropsGet(out var avProps);

        System.Drawing.Bitmap image = null;

        // A zero argument keeps the source size. Height uses the absolute value of nHeight, so a
        // reported -1080 becomes 1080.
        width = width == 0 ? avProps.vidProps.nWidth : width;
        height = height == 0 ? Math.Abs(avProps.vidProps.nHeight) : height;

        // Prop: Image
        try
        {
            // Wraps the frame's buffer using its row stride (nRowBytes). The next line draws it
            // into a new bitmap of the requested size, for example 1920x1080 down to 160x90, and
            // the wrapping bitmap is then released.
            using var frameImage = new System.Drawing.Bitmap(avProps.vidProps.nWidth, Math.Abs(avProps.vidProps.nHeight), avProps.vidProps.nRowBytes,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb, new IntPtr(buffer));
            image = new System.Drawing.Bitmap(frameImage, new System.Drawing.Size(width, height));
        }
        catch (Exception)
        {
            // ignored
        }

        // Set even when image stays null, so callers still receive the frame's video format.
        vidProps = avProps.vidProps;

        return image;
    }

    /// <summary>
    /// Same wrapping without rescaling or a null check, so the bitmap keeps the frame's dimensions
    /// and reads the frame's buffer directly.
    /// </summary>
    public static System.Drawing.Bitmap MFrame2Bitmap(ref MFrame mFrame)
    {
        IMFrame frame = mFrame;

        frame.FrameVideoGetBytes(out var size, out var buffer);

        frame.FrameAVPropsGet(out var avProps);

        System.Drawing.Bitmap image = null;

        // Prop: Image
        try
        {
            image = new System.Drawing.Bitmap(avProps.vidProps.nWidth, Math.Abs(avProps.vidProps.nHeight), avProps.vidProps.nRowBytes,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb, new IntPtr(buffer));
        }
        catch (Exception)
        {
            // ignored
        }

        return image;
    }

    /// <summary>
    /// Ignores null, so it can be called for objects that were never created.
    /// </summary>
    public static void ReleaseComObj(object comObj)
    {
        if (comObj != null)
        {
            Marshal.ReleaseComObject(comObj);
        }
    }
}
