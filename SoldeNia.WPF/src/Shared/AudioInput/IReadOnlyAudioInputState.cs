/*
 * Read-only audio input state: device name, gain and initialization, with a gain change event.
 */
namespace SoldeNia.WPF.Shared.AudioInput;

public interface IReadOnlyAudioInputState
{
    event EventHandler<int> GainChanged;

    string? DeviceName { get; }
    int Gain { get; }
    bool IsInitialized { get; }
}
