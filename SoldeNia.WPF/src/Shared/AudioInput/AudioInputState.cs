using System;

namespace SoldeNia.WPF.Shared.AudioInput;

public class AudioInputState : IReadOnlyAudioInputState
{
    private int _gain;

    /// <summary>
    /// Raised when the microphone gain changes
    /// </summary>
    public event EventHandler<int>? GainChanged;

    /// <summary>
    /// Microphone gain
    /// </summary>
    public int Gain
    {
        get => _gain;

        set
        {
            if (_gain != value)
            {
                _gain = value;
                GainChanged?.Invoke(this, value);
            }
        }
    }

    public bool IsInitialized { get; set; } = false;

    /// <summary>
    /// Name of the audio device
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;
}
