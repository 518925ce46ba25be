/*
 * The inspection directory chosen in the project plan and the recording state, in one object: it
 * serves as IInspectionDirectoryService and as IRecorder, so the data loggers write into the
 * current inspection directory while recording.
 */
using System.IO;
using SoldeNia.WPF.Features.Eventing.Interfaces;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Features.Eventing.Services;

public class InspectionDirectoryService : IInspectionDirectoryService, IRecorder
{
    private string filename = string.Empty;

    public event EventHandler<DirectoryInfo>? DirectorySet;
    public event EventHandler<RecordingStates>? RecordingStateChanged;
    public event EventHandler<bool>? IsRecordingChanged;

    /// <summary>
    /// The selected inspection directory, or null while none is selected.
    /// </summary>
    public DirectoryInfo? CurrentDirectory { get; private set; }

    public bool IsRecording { get; private set; }

    public string GetFilename() => filename;

    public string GetStatus() => (IsRecording ? RecordingStates.Recording : RecordingStates.Stopped).ToString();

    public void SetFilename(string filename) => this.filename = filename;

    /// <summary>
    /// A null or empty path (no node selected) clears the directory without raising DirectorySet.
    /// </summary>
    public Task SetInspectionDirectoryAsync(string directory)
    {
        CurrentDirectory = string.IsNullOrEmpty(directory) ? null : new DirectoryInfo(directory);
        if (CurrentDirectory != null)
        {
            DirectorySet?.Invoke(this, CurrentDirectory);
        }

        return Task.CompletedTask;
    }

    public Task StartAsync() => SetRecording(true);

    public Task StopAsync() => SetRecording(false);

    private Task SetRecording(bool isRecording)
    {
        if (IsRecording != isRecording)
        {
            IsRecording = isRecording;
            IsRecordingChanged?.Invoke(this, isRecording);
            RecordingStateChanged?.Invoke(this, isRecording ? RecordingStates.Recording : RecordingStates.Stopped);
        }

        return Task.CompletedTask;
    }
}
