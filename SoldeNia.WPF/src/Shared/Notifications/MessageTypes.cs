/*
 * Message categories as bit flags, one bit each from Default (1) to YesNo (1 << 22), so
 * Information | Warning gives 2 | 8 = 10. All is bit 14 on its own, not the union of the others.
 */
namespace SoldeNia.WPF.Shared.Notifications;

[Flags]
public enum MessageTypes
{
    Default = 1 << 0,
    Information = 1 << 1,
    Critical = 1 << 2,
    Warning = 1 << 3,
    Debug = 1 << 4,
    Transmit = 1 << 5,
    Receive = 1 << 6,
    SoldeNiaCommand = 1 << 7,
    CameraState = 1 << 8,
    Help = 1 << 9,
    Connection = 1 << 10,
    Gauntlet = 1 << 11,
    Error = 1 << 12,
    RecordingTime = 1 << 13,
    All = 1 << 14,
    CameraCommand = 1 << 15,
    TeensyCommand = 1 << 16,
    SensorData = 1 << 17,
    Alert = 1 << 18,
    Internal = 1 << 19,
    Aux = 1 << 20,
    Routed = 1 << 21,
    YesNo = 1 << 22,
}
