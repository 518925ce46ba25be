/*
 * Implements IImageCaptureService over three held dependencies: the per-channel capture state, the
 * current project context and the shared time source.
 */
using System.IO;
using System.Runtime.InteropServices;
using MPLATFORMLib;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.ReviewStudio.Features.Player;

public class PlayerImageCaptureService : IImageCaptureService
{
    private readonly IPlayerCaptureState captureState;
    private readonly IProjectContext projectContext;
    private readonly ITimeSourceService timeSourceService;

    public PlayerImageCaptureService(IPlayerCaptureState captureState, IProjectContext projectContext, ITimeSourceService timeSourceService)
    {
        this.captureState = captureState;
        this.projectContext = projectContext;
        this.timeSourceService = timeSourceService;
    }

    /// <summary>
    /// Stores, for each channel with a recording at the time source's time, that recording's frame
    /// as a bitmap under the project's Images folder, and records it in the project's media.
    /// </summary>
    public async Task TakeImageAsync(CancellationToken cancellationToken = default)
    {
        // Read the time once so every channel's frame and file name share the same instant.
        var time = this.timeSourceService.Now();
        var folder = Path.Combine(this.projectContext.ProjectDirectory, "Images");
        Directory.CreateDirectory(folder);

        // ToArray takes a snapshot, so the loop walks a fixed copy of the channel map across the
        // awaits below.
        foreach (var (channel, playlist) in this.captureState.VideoInputs.ToArray())
        {
            // Channels with no recording at this time are skipped and get no file or media entry.
            if (!playlist.TryGetVideoAt(time, out var video, out var offset)) continue;

            // The path stays relative to the project directory because it is stored in ImageInfo;
            // for example, 14:03:07.250 on channel 2 gives a name ending in _140307_250_ch2.bmp.
            var path = Path.Combine("Images", $"{time:yyyyMMdd_HHmmss_fff}_ch{channel}.bmp");
            await File.WriteAllBytesAsync(Path.Combine(this.projectContext.ProjectDirectory, path), ToBitmapFile(video.GetFrame(offset)), cancellationToken);
            await this.projectContext.Media.AddImageAsync(new ImageInfo { ChannelNumber = channel, Created = time, Path = path }, cancellationToken);
        }
    }

    /// <summary>A 32-bit top-down BMP file of the frame's video bytes.</summary>
    private static byte[] ToBitmapFile(IMFrame frame)
    {
        frame.FrameAVPropsGet(out M_AV_PROPS props);
        frame.FrameVideoGetBytes(out int size, out long address);
        // The height is taken as absolute because the props may carry a signed height; the stride
        // is the source row length in bytes.
        int width = props.vidProps.nWidth, height = Math.Abs(props.vidProps.nHeight), stride = props.vidProps.nRowBytes;
        // Each row must hold 4 bytes per pixel, and the buffer must cover every row.
        if (address == 0 || stride < width * 4 || size < stride * height) throw new InvalidDataException("The frame holds no 32-bit video.");

        var pixels = new byte[width * 4 * height];
        // Rows are copied one by one to drop any stride padding; with width 100 and stride 416,
        // 400 bytes are kept and 16 are skipped.
        for (var row = 0; row < height; row++)
        {
            Marshal.Copy(new IntPtr(address + (long)row * stride), pixels, row * width * 4, width * 4);
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // A 14-byte file header and a 40-byte info header put the pixels at offset 54.
        writer.Write("BM"u8);
        writer.Write(54 + pixels.Length);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        // A negative height marks the rows as top-down, matching the copy order above.
        writer.Write(-height);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(pixels.Length);
        // These zero bytes fill the resolution and palette fields.
        writer.Write(new byte[16]);
        writer.Write(pixels);
        writer.Flush();
        return stream.ToArray();
    }
}
