/*
 * Recording contract: set a filename, start and stop asynchronously, read status;
 * IsRecordingChanged carries the new state.
 */
using System;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Shared.Unsorted;

public interface IRecorder
{
    event EventHandler<bool>? IsRecordingChanged;
    bool IsRecording { get; }
    string GetFilename();
    string GetStatus();
    void SetFilename(string filename);
    Task StartAsync();
    Task StopAsync();
}
