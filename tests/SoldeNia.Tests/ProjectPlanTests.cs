/*
 * Project plan: the import validator accepts a plan of plain folders and refuses invalid names
 * and paths that are too long, with its reasons; a tree, read one level ahead of what is expanded,
 * exported to Excel and imported into an empty root recreates its folders, and an empty one exports; selecting a folder in the plan sets the inspection directory,
 * and the next logged event carries the plan's label of it, which selects it again (as AddSoldeNiaWpf joins them),
 * and deleting a folder removes it. The plan's root is added to RootNodes directly: SetRootDirectory
 * also requeries the commands through WPF's CommandManager, which can't load here, and the dialog
 * service (WPF message boxes) is not reached on these paths.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.Tests;

public sealed class ProjectPlanTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("plan");

    public void Dispose() => root.Delete(true);

    [Fact]
    public void ImportValidatorAcceptsAGoodPlanAndGivesReasonsForABadOne()
    {
        var source = Directory.CreateTempSubdirectory("source");
        try
        {
            source.CreateSubdirectory("Site A/Pipe 1");
            var validator = new DirectoryTreeImportValidator();

            Assert.True(validator.Validate([new DirectoryNode(source)], root.FullName).IsValid);

            var tooLong = new DirectoryNode(new DirectoryInfo(Path.Combine(root.FullName, new string('x', 250), new string('y', 20))));
            var result = validator.Validate([tooLong], root.FullName);
            Assert.False(result.IsValid);
            Assert.Contains(result.Errors, e => e.StartsWith("Path exceeds 260"));

            Assert.Contains("does not exist", validator.Validate([tooLong], Path.Combine(root.FullName, "missing")).Errors[0]);
            Assert.Contains("any importable", validator.Validate([], root.FullName).Errors[0]);
        }
        finally
        {
            source.Delete(true);
        }
    }

    private static string[] Folders(DirectoryInfo dir) =>
        [.. dir.EnumerateDirectories("*", SearchOption.AllDirectories).Select(d => Path.GetRelativePath(dir.FullName, d.FullName)).Order()];

    [Fact]
    public void ExportedTreeImportedIntoAnEmptyRootRecreatesTheFolders()
    {
        Directory.CreateDirectory(Path.Combine(root.FullName, "plan", "Site A", "Pipe 1", "Weld 3"));
        Directory.CreateDirectory(Path.Combine(root.FullName, "plan", "Site A", "Pipe 2"));
        Directory.CreateDirectory(Path.Combine(root.FullName, "plan", "Site B"));
        var file = Path.Combine(root.FullName, "plan.xlsx");
        var excel = new DirectoryTreeExcelService();
        var plan = new DirectoryNode(root.CreateSubdirectory("plan"));
        Assert.Empty(plan.Children[0].Children);
        excel.Export(file, plan.Children);

        var target = root.CreateSubdirectory("empty");
        var imported = excel.ImportValidated(file, target.FullName);
        Assert.True(new DirectoryTreeImportValidator().Validate(imported, target.FullName).IsValid);
        foreach (var node in imported)
            DirectoryTreeExcelService.CreateDirectoriesFromPlan(node);

        Assert.Equal(Folders(new DirectoryInfo(Path.Combine(root.FullName, "plan"))), Folders(target));

        excel.Export(Path.Combine(root.FullName, "none.xlsx"), []);
        Assert.True(File.Exists(Path.Combine(root.FullName, "none.xlsx")));
    }

    [Fact]
    public void ImportOfAnOverlongNameOrPathIsRefusedWithTheValidatorsReasons()
    {
        var site = new DirectoryNode(new DirectoryInfo(Path.Combine(root.FullName, "gone", new string('s', 200))));
        site.Children.Add(new DirectoryNode(new DirectoryInfo(Path.Combine(site.Directory.FullName, new string('p', 100)))));
        var file = Path.Combine(root.FullName, "bad.xlsx");
        var excel = new DirectoryTreeExcelService();
        excel.Export(file, [site, new DirectoryNode(new DirectoryInfo(Path.Combine(root.FullName, "gone", new string('n', 256))))]);

        var target = root.CreateSubdirectory("empty");
        var result = new DirectoryTreeImportValidator().Validate(excel.ImportValidated(file, target.FullName), target.FullName);

        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, e => e == $"'{new string('n', 256)}' exceeds the 255-character folder-name limit.");
        Assert.Contains(result.Errors, e => e.StartsWith("Path exceeds 260 characters: " + Path.Combine(target.FullName, new string('s', 200))));
        Assert.Empty(target.GetDirectories());
    }

    private ProjectPlanVM Plan(ProjectPlanVM vm)
    {
        root.CreateSubdirectory("Site A/Pipe 1");
        root.CreateSubdirectory("Site A/Pipe 2");
        vm.RootNodes.Add(new DirectoryNode(root) { IsExpanded = true });
        return vm;
    }

    [Fact]
    public async Task SelectingAFolderSetsTheInspectionDirectoryAndTheNextLoggedEventCarriesItsPlanLabel()
    {
        using var services = new ServiceCollection().AddSoldeNiaWpf().AddSingleton<IUiDispatcher, InlineDispatcher>()
            .AddSingleton<IDispatcher, InlineDispatcher>().BuildServiceProvider();
        var inspection = services.GetRequiredService<InspectionDirectoryService>();
        var events = services.GetRequiredService<EventsService>();
        await services.GetRequiredService<IProjectContext>().InitializeAsync(root.CreateSubdirectory("project"));
        root.CreateSubdirectory("Site A/Pipe 1/Weld 3");
        var vm = Plan(services.GetRequiredService<ProjectPlanVM>());
        Assert.True(vm.TrySelectDirectory(Path.Combine(root.Name, "Site A", "Pipe 1", "Weld 3")));

        var label = Path.Combine(root.Name, "Site A", "Pipe 2");
        Assert.True(vm.TrySelectDirectory(label));
        var logged = await events.LogEventAsync(DateTimeOffset.UtcNow, "Camera", "Obscured Target", Severity.NotApplicable, "");

        Assert.Equal(Path.Combine(root.FullName, "Site A", "Pipe 2"), inspection.CurrentDirectory?.FullName);
        Assert.Equal((label, label), (logged.ProjectPlanItem, vm.LastNotification["${ProjectPlanItem}"]));
        Assert.True(vm.TrySelectDirectory(Path.Combine(root.Name, "Site A", "Pipe 1")));
        Assert.True(vm.TrySelectDirectory(logged.ProjectPlanItem));
        Assert.Equal("Pipe 2", vm.SelectedNode?.Name);
        SqliteConnection.ClearAllPools();
    }


    [Fact]
    public void DeletingAFolderRemovesThatFolderAndRefreshesTheTree()
    {
        var vm = Plan(new ProjectPlanVM(new InspectionDirectoryService(), null!));
        var site = vm.RootNodes[0].Children.Single();

        vm.DeleteDirectoryCmd.Execute(site.Children[0]);

        Assert.False(Directory.Exists(Path.Combine(root.FullName, "Site A", "Pipe 1")));
        Assert.Equal(["Pipe 2"], vm.RootNodes[0].Children.Single().Children.Select(n => n.Name));
    }
}
