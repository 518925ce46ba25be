/*
 * Stand-in for the MediaLooks MPlatform renderer (namespace MPLATFORMLib), holding only what the
 * code calls. Nothing is decoded or rendered: a file's duration is whatever Durations holds for
 * its name (0 when unknown), and its frames are blank buffers in the FrameFormat video format.
 * Live capture lists the cards, lines and formats that MLiveClass.Devices holds and captures nothing.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MPLATFORMLib;

public struct M_VID_PROPS
{
    public int nWidth;
    public int nHeight;
    public int nRowBytes;
}

public struct M_AV_PROPS
{
    public M_VID_PROPS vidProps;
}

public interface IMFrame
{
    void FrameVideoGetBytes(out int size, out long address);
    void FrameAVPropsGet(out M_AV_PROPS props);
}

/// <summary>A blank frame: zeroed, pinned video bytes sized by its format.</summary>
public class MFrame : IMFrame
{
    private readonly M_AV_PROPS props;
    private readonly byte[] video;

    public MFrame(M_VID_PROPS vidProps)
    {
        this.props.vidProps = vidProps;
        this.video = GC.AllocateArray<byte>(Math.Max(0, vidProps.nRowBytes * Math.Abs(vidProps.nHeight)), pinned: true);
    }

    /// <summary>Size and address of the video bytes, valid while this frame is alive.</summary>
    public void FrameVideoGetBytes(out int size, out long address)
    {
        size = this.video.Length;
        address = this.video.Length == 0 ? 0 : Marshal.UnsafeAddrOfPinnedArrayElement(this.video, 0).ToInt64();
    }

    public void FrameAVPropsGet(out M_AV_PROPS props) => props = this.props;
}

/// <summary>A media file opened by name.</summary>
public class MFileClass
{
    /// <summary>Length in seconds of the files this stand-in knows, by the name given to FileNameSet.</summary>
    public static readonly ConcurrentDictionary<string, double> Durations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Video format of the frames FileFrameGet returns.</summary>
    public static M_VID_PROPS FrameFormat = new() { nWidth = 1920, nHeight = 1080, nRowBytes = 1920 * 4 };

    private string fileName = string.Empty;
    private double position;

    public void FileNameSet(string name, string options) => this.fileName = name ?? string.Empty;

    public void FileNameGet(out string name) => name = this.fileName;

    /// <summary>Nothing is played: there is no renderer behind this stand-in.</summary>
    public void FilePlayStart()
    {
    }

    /// <summary>Nothing is played, so nothing stops.</summary>
    public void FilePlayStop(double delay)
    {
    }

    /// <summary>Keeps the position, in seconds, that playing starts from.</summary>
    public void FilePosSet(double position, double maxDelay) => this.position = position;

    /// <summary>In point 0, out point and length both the known duration of the open file (0 when unknown).</summary>
    public void FileInOutGet(out double inPoint, out double outPoint, out double duration)
    {
        inPoint = 0;
        outPoint = duration = Durations.TryGetValue(this.fileName, out var seconds) ? seconds : 0;
    }

    /// <summary>A blank frame in FrameFormat, whatever the position.</summary>
    public void FileFrameGet(double position, double maxDelay, out MFrame frame) => frame = new MFrame(FrameFormat);

    /// <summary>Closes the file: its name is forgotten.</summary>
    public void ObjectClose() => this.fileName = string.Empty;
}

/// <summary>
/// A live capture object. There are no capture cards behind this stand-in: the devices it lists are
/// those Devices holds (device name → its input lines → each line's video formats).
/// Device types: "video" (the card), "video::line-in" (a line of the chosen card) and
/// "video::format" (a format of the chosen line).
/// </summary>
public class MLiveClass
{
    public static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string[]>> Devices = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> chosen = new();

    /// <summary>How many devices of a type there are (lines and formats: of the chosen card and line).</summary>
    public void DeviceGetCount(int index, string type, out int count) => count = this.List(type).Length;

    public void DeviceGetByIndex(int index, string type, int deviceIndex, out string name, out string xml, out int busy)
    {
        name = this.List(type)[deviceIndex];
        xml = string.Empty;
        busy = 0;
    }

    /// <summary>Chooses a device of a type; a name the list of that type lacks is refused.</summary>
    public void DeviceSet(string type, string name, string xml)
    {
        if (!this.List(type).Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"No {type} device '{name}'.", nameof(name));
        this.chosen[type] = name;
    }

    public void DeviceGet(string type, out string name, out string xml)
    {
        name = this.chosen.GetValueOrDefault(type, string.Empty);
        xml = string.Empty;
    }

    /// <summary>Nothing is captured: there is no device behind this stand-in.</summary>
    public void ObjectStart(object? reserved)
    {
    }

    public void ObjectClose() => this.chosen.Clear();

    private string[] List(string type) => type switch
    {
        "video" => Devices.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
        "video::line-in" => Devices.TryGetValue(this.chosen.GetValueOrDefault("video", string.Empty), out var lines) ? lines.Keys.ToArray() : [],
        "video::format" => Devices.TryGetValue(this.chosen.GetValueOrDefault("video", string.Empty), out var lines)
            && lines.TryGetValue(this.chosen.GetValueOrDefault("video::line-in", string.Empty), out var formats) ? formats : [],
        _ => throw new ArgumentException($"Unknown device type '{type}'.", nameof(type)),
    };
}
