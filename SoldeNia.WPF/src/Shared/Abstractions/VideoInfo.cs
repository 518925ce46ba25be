using System;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Shared.Abstractions;

public class VideoInfo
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
    /// Length of the recording
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Gets the time that the recording ended
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset Ended => Created + Duration;

    /// <summary>
    /// Path to the recording
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// Gets the recording session id
    /// </summary>
    public Guid SessionId { get; set; }
}
