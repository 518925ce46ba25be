/*
 * Enumerations used in input configuration: the input source type and the RTSP transport, where
 * Default is the zero value.
 */
using System.Windows;

namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks;

public enum MediaLooksInputType
{
    Rtsp,
    CaptureDevice
}

public enum RtspTransport
{
    Default,
    Tcp,
    Udp
}
