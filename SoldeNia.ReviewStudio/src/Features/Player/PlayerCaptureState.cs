/*
 * Holds playlists keyed by int and exposes them read-only through VideoInputs without copying the
 * dictionary.
 */
namespace SoldeNia.ReviewStudio.Features.Player;

public sealed class PlayerCaptureState : IPlayerCaptureState
{
    private readonly Dictionary<int, SoldeNiaPlaylist> videoInputs = [];

    public IReadOnlyDictionary<int, SoldeNiaPlaylist> VideoInputs
        => videoInputs;

    public void Clear() => videoInputs.Clear();

    public void AddOrUpdate(int channelNumber, SoldeNiaPlaylist playlist) => videoInputs[channelNumber] = playlist;
}
