/*
 * Recording states. Stopped is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Features.Recording;

public enum RecordingStates
{
    Stopped,
    Recording,
    Paused,
    Transient
}
