/*
 * Lists the three playback states a player can report.
 */
namespace SoldeNia.ReviewStudio.Features.Player;

public enum PlayStates
{
    Stopped,
    Playing,
    Paused
}
