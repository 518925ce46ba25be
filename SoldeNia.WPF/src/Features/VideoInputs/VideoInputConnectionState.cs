/*
 * Connection progress of a video input. Connecting is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Features.VideoInputs;

public enum VideoInputConnectionState
{
    Connecting,
    Connected,
    Failed
}
