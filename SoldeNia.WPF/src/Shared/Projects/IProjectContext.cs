using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.WPF.Shared.Projects;
public interface IProjectContext
{
    IProject Project { get; }
    bool IsLoaded { get; }
    string ProjectDirectory { get; }

    /// <summary>
    /// Raised when the <see cref="Project"/> reference changes (including being set to null).
    /// </summary>
    event EventHandler<IProject?> ProjectChanged;

    IProjectMediaStore  Media { get; }
    IProjectDataDefinitionStore DataDefinitions { get; }
    IProjectDataLogStore DataLogs { get; }
    IProjectEventStore Events { get; }
    IProjectInspectionEventStore EventDefinitions { get; }
    void RequestSave();

    Task InitializeAsync(DirectoryInfo directory);
    Task InitializeAsync(FileInfo file);

    /// <summary>
    /// Opens the project file at path, or creates a project in the folder at path, and records it in the recent list.
    /// </summary>
    Task ActivateProjectAsync(object owner, string path, CancellationToken cancellationToken = default);
}
