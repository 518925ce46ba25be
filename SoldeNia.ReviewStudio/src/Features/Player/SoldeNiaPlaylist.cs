/*
 * One player channel's recordings in recording order: finds the one, and the offset into it, that
 * covers a recorded time, and plays that one alone from that offset.
 */
using SoldeNia.WPF.Features.VideoInputs;

namespace SoldeNia.ReviewStudio.Features.Player;

public sealed class SoldeNiaPlaylist(int channelNumber, IEnumerable<FileVideo> videos) : IVideoInput
{
    public int ChannelNumber { get; } = channelNumber;

    public IReadOnlyList<FileVideo> Videos { get; } = videos.OrderBy(v => v.Info.Created).ToList();

    public bool TryGetVideoAt(DateTimeOffset time, out FileVideo video, out TimeSpan offset)
    {
        video = Videos.LastOrDefault(v => v.Info.Created <= time && time < v.Info.Ended)!;
        offset = video is null ? TimeSpan.Zero : time - video.Info.Created;
        return video is not null;
    }

    /// <summary>
    /// Plays the recording that covers time (none when time is null or in a gap) and stops the others.
    /// The recording is set to its offset when it starts playing or when the position jumped.
    /// </summary>
    public void PlayAt(DateTimeOffset? time, bool jumped = false)
    {
        var offset = TimeSpan.Zero;
        FileVideo? current = time is { } t && TryGetVideoAt(t, out var video, out offset) ? video : null;
        foreach (var other in Videos.Where(v => v != current)) other.Stop();
        if (current is null) return;
        if (jumped || !current.IsStarted) current.SetPosition(offset);
        current.Play();
    }

    public override string ToString() => $"Channel {ChannelNumber}";

    public async ValueTask DisposeAsync()
    {
        foreach (var video in Videos) await video.DisposeAsync();
    }
}
