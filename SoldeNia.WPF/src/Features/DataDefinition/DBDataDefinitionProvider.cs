/*
 * Supplies definitions read from the current project's database and reloads them whenever the
 * project changes. Until the first load finishes, GetDefinitions returns the empty list set at
 * construction; nothing is read while no project is loaded.
 */
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.DataDefinition;

public class DBDataDefinitionProvider : IDataDefinitionProvider
{
    private readonly IProjectContext projectContext;
    private IReadOnlyList<DataDefinition> dataDefinitions = new List<DataDefinition>();

    public DBDataDefinitionProvider(IProjectContext projectContext)
    {
        this.projectContext = projectContext;
        // Definitions are read only once a project is open.
        if (projectContext.IsLoaded)
        {
            LoadDataDefinitions();
        }

        projectContext.ProjectChanged += ProjectContext_ProjectChanged;
    }

    public IReadOnlyList<DataDefinition> GetDefinitions()
    {
        return dataDefinitions;
    }

    /// <summary>
    /// Because this is async void, callers do not await the reload. The list reference is swapped
    /// in one assignment once the read completes.
    /// </summary>
    private async void LoadDataDefinitions()
    {
        dataDefinitions = await projectContext.DataDefinitions.GetAsync(CancellationToken.None);
    }

    private void ProjectContext_ProjectChanged(object? sender, IProject e)
    {
        LoadDataDefinitions();
    }
}
