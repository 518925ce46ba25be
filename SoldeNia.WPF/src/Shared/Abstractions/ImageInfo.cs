using System;

namespace SoldeNia.WPF.Shared.Abstractions;

public class ImageInfo
{
    /// <summary>
    /// Get the channel that the recording was made for
    /// </summary>
    public int ChannelNumber { get; set; }

    /// <summary>
    /// Gets the date and time that the file was created
    /// </summary>
    public DateTimeOffset Created { get; set; }

    /// <summary>
    /// Path to the recording
    /// </summary>
    public string Path { get; set; } = null!;
}
