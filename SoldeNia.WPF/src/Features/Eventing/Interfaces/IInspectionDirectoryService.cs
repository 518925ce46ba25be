/*
 * Sets the inspection folder asynchronously and announces the chosen folder and recording state
 * changes through events.
 */
using System.IO;
using SoldeNia.WPF.Features.Recording;

namespace SoldeNia.WPF.Features.Eventing.Interfaces;

public interface IInspectionDirectoryService
{
    event EventHandler<DirectoryInfo> DirectorySet;
    event EventHandler<RecordingStates> RecordingStateChanged;

    Task SetInspectionDirectoryAsync(string directory);
}
