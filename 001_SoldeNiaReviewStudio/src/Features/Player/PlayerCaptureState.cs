/*
 * Holds playlists keyed by int and exposes them read-only through VideoInputs without copying the
 * dictionary.
 */
using SoldeNia.WPF.Shared.Player;

namespace SoldeNia.ReviewStudio.Features.Player;

public sealed class PlayerCaptureState : IPlayerCaptureState
{
    private readonly Dictionary<int, SoldeNiaPlaylist> videoInputs;

    public IReadOnlyDictionary<int, SoldeNiaPlaylist> VideoInputs
        => videoInputs;
}
