/*
 * Contents of a project file, written and read as JSON by ProjectContext. The file path is kept
 * out of the JSON and filled in after reading.
 */
using System.Text.Json.Serialization;
using SoldeNia.WPF.Features.ProjectDetails;

namespace SoldeNia.WPF.Shared.Projects
{
    public sealed class SoldeNiaProject : IProject
    {
        public DateTimeOffset Created { get; init; }

        public required string Name { get; init; }

        public string DatabaseFileName { get; init; } = "project.db";

        public ProjectDetails ProjectDetails { get; init; } = new ProjectDetails
        {
            Date = DateTime.Now
        };

        [JsonIgnore]
        public string ProjectFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Reads as 1 when the JSON has no SchemaVersion; new projects are written with 2.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;
    }
}
