using System;
using SoldeNia.WPF.Features.ProjectDetails;

namespace SoldeNia.WPF.Shared.Projects;

public interface IProject
{
    /// <summary>
    /// Display name or identifier. Required.
    /// </summary>
    string Name { get; init; }

    /// <summary>
    /// Timestamp of when project metadata record was created.
    /// </summary>
    DateTimeOffset Created { get; init; }

    /// <summary>
    /// Project details (client, organization, location info)
    /// </summary>
    ProjectDetails ProjectDetails { get; }

    /// <summary>
    /// Full path to the project metadata file.
    /// </summary>
    string ProjectFilePath { get; set; }

    /// <summary>
    /// Database schema version; used for project files [sqlite] saving;
    /// </summary>
    int SchemaVersion { get; }

    /// <summary>
    /// Filename of the project's database. 
    /// </summary>
    string DatabaseFileName { get; }
}
