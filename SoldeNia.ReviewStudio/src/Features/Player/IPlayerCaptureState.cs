/*
 * Keeps one loaded playlist per player channel, keyed by channel number, so other code can read
 * what each channel has loaded through VideoInputs; Clear empties the whole record at once.
 */
namespace SoldeNia.ReviewStudio.Features.Player;

public interface IPlayerCaptureState
{
    /// <summary>
    /// Clears all captured inputs.
    /// </summary>
    void Clear();

    /// <summary>
    /// Gets the captured video inputs by channel number.
    /// </summary>
    IReadOnlyDictionary<int, SoldeNiaPlaylist> VideoInputs { get; }

    /// <summary>
    /// Records or updates a video input for a player channel.
    /// </summary>
    /// <param name="channelNumber">Player channel number.</param>
    /// <param name="playlist">Loaded playlist.</param>
    void AddOrUpdate(int channelNumber, SoldeNiaPlaylist playlist);
}
