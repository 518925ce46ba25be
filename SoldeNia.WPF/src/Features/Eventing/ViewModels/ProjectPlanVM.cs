/*
 * Backs a project-plan folder tree rooted at one chosen directory, kept as the single node in
 * RootNodes. Selecting a node tells the inspection directory service about the folder, updates the
 * shared notification dictionary, raises Notify and refreshes that node's children. The service's
 * recording and directory events refresh the selection again. Commands create or delete folders
 * and export or import the tree as an Excel plan through DirectoryTreeExcelService. An import runs
 * only into an empty root, is checked by the import validator and is then written to disk before
 * the root reloads.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using SoldeNia.WPF.Features.Eventing.Interfaces;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Extensions;

#endregion

namespace SoldeNia.WPF.Features.Eventing.ViewModels;

public sealed class ProjectPlanVM : ObservableObject, IOverlayNotifier
{
    // --------------------
    // Constants / State
    // --------------------
    public const string ProjectPlanItem = "ProjectPlanItem";

    private readonly IDialogService dialogService;

    private readonly DirectoryTreeExcelService directoryTreeExcelService = new();
    private readonly DirectoryTreeImportValidator directoryTreeImportValidator = new();
    private readonly IInspectionDirectoryService inspectionDirectoryService;
    /// <summary>
    /// The one entry, under the '${ProjectPlanItem}' key, holds the root folder's name followed by
    /// the selected folder's path relative to the root; the same dictionary instance is passed with
    /// every Notify.
    /// </summary>
    public Dictionary<string, string> LastNotification { get; } = new Dictionary<string, string> { { "${ProjectPlanItem}", string.Empty } };

    public ProjectPlanVM(
        IInspectionDirectoryService inspectionDirectoryService,
        IDialogService dialogService
    )
    {
        this.inspectionDirectoryService = inspectionDirectoryService;
        this.dialogService = dialogService;

        // Both service events reload the selected node's children, so folders changed by the
        // service appear without reselecting.
        inspectionDirectoryService.RecordingStateChanged += (_, _) => RefreshCurrent();
        inspectionDirectoryService.DirectorySet += (_, _) => RefreshCurrent();
    }

    // --------------------
    // Public Properties
    // --------------------
    public ObservableCollection<DirectoryNode> RootNodes { get; } = [];

    // --------------------
    // Commands (lazy)
    // --------------------
    public event EventHandler<Dictionary<string, string>>? Notify;
    private RelayCommand? createDirectoryCmd;
    private RelayCommand<DirectoryNode>? deleteDirectoryCmd;
    private RelayCommand? exportTreeCmd;

    private RelayCommand? importTreeCmd;

    /// <summary>
    /// Commands are created once and cached, so RaiseCanExecuteChanged reaches the instance the
    /// view is bound to.
    /// </summary>
    public RelayCommand CreateDirectoryCmd =>
        createDirectoryCmd ??= new RelayCommand(
            CreateDirectory,
            CanCreateDirectory
        );

    public RelayCommand<DirectoryNode> DeleteDirectoryCmd =>
        deleteDirectoryCmd ??= new RelayCommand<DirectoryNode>(DeleteDirectory);

    public RelayCommand ExportTreeCmd =>
        exportTreeCmd ??= new RelayCommand(
            ExportTreeToExcel,
            CanExportTreeToExcel
        );

    public RelayCommand ImportTreeCmd =>
        importTreeCmd ??= new RelayCommand(ImportTreeFromExcel);

    // --------------------
    // Public Properties (With State)
    // --------------------
    private string newDirectoryName = string.Empty;

    [JsonIgnore]
    public string NewDirectoryName
    {
        get => newDirectoryName;
        set => SetProperty(ref newDirectoryName, value);
    }

    private DirectoryNode? selectedNode;

    public DirectoryNode? SelectedNode
    {
        get => selectedNode;
        set
        {
            // Runs only when the selection actually changes; a null selection passes a null path
            // to the service.
            if (SetProperty(ref selectedNode, value))
            {
                inspectionDirectoryService.SetInspectionDirectoryAsync(selectedNode?.Directory.FullName);
                UpdateLastNotification();
                RefreshCurrent();
            }
        }
    }

    /// <summary>
    /// Unlike the cached commands above, a new command is built on every read of this property.
    /// </summary>
    public RelayCommand<string?> SetRootDirectoryCmd => new(SetRootDirectory);

    // ============================================================
    // Public Methods
    // ============================================================

    // --------------------
    // Tree / Navigation
    // --------------------
    public void RefreshTree()
    {
        // Rebuilds the tree from the current root's path; RootNodes must hold a root, since First
        // throws on an empty collection.
        SetRootDirectory(RootNodes.First().Directory.FullName);
    }

    public void SetRootDirectory(string? path)
    {
        // Blank or missing paths leave the current tree untouched.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var root = new DirectoryInfo(path);
        if (!root.Exists)
        {
            return;
        }

        // Replaces the whole tree with one expanded root whose children are loaded.
        RootNodes.Clear();

        var rootNode = new DirectoryNode(root);
        rootNode.LoadChildren();
        rootNode.IsExpanded = true;
        RootNodes.Add(rootNode);
        LastNotification.Update("${ProjectPlanItem}", rootNode?.Directory.Name ?? string.Empty);
        UpdateLastNotification();
        // The export command can now run, since RootNodes is no longer empty.
        ExportTreeCmd.RaiseCanExecuteChanged();
    }

    public bool TrySelectDirectory(string path)
    {
        // Do not attempt to select unsaved folders (aka folders with variables in them)
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // The first segment is skipped because it names the root node itself, the form
        // UpdateLastNotification produces; 'Job\A\B' walks A then B from the root. The sequence is
        // lazy and is walked twice below.
        var segments = path.Split(Path.DirectorySeparatorChar)
            .Skip(1);

        var node = RootNodes.FirstOrDefault();
        if (node is null)
        {
            return false;
        }

        if (path.Contains("${"))
        {
            return false;
        }

        // The first pass loads children along the path; if a segment is missing, the root becomes
        // the selection and false is returned.
        foreach (var segment in segments)
        {
            node.LoadChildren();
            var child = node.Children.FirstOrDefault(child => child.Name == segment);

            if (child is null)
            {
                SelectedNode = RootNodes.FirstOrDefault();
                SelectedNode?.IsSelected = true;
                return false;
            }

            node = child;
        }

        node = RootNodes.FirstOrDefault();
        if (node is null)
        {
            return false;
        }

        // The second pass expands each level so the selected folder is visible in the tree.
        foreach (var segment in segments)
        {
            var child = node.Children.FirstOrDefault(child => child.Name == segment);
            if (child is null)
            {
                return false;
            }

            child.IsExpanded = true;
            node = child;
        }

        SelectedNode = node;
        node.IsSelected = true;

        return true;
    }

    // --------------------
    // Helpers
    // --------------------
    private static bool ContainsInvalidFileNameChars(string name)
    {
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
    }

    /// <summary>
    /// Linear scan for the first child whose name is not below the new one, ignoring case; with
    /// children Alpha and Delta, 'charlie' goes to index 1. The order holds only if the children
    /// were already sorted.
    /// </summary>
    private static void InsertChildSorted(DirectoryNode parent, DirectoryNode child)
    {
        var index = 0;
        while (index < parent.Children.Count &&
               string.Compare(
                   parent.Children[index].Name,
                   child.Name,
                   StringComparison.OrdinalIgnoreCase
               ) < 0)
        {
            index++;
        }

        parent.Children.Insert(index, child);
    }

    // ============================================================
    // Private Methods
    // ============================================================

    // --------------------
    // Directory Operations
    // --------------------
    private bool CanCreateDirectory()
    {
        // Checks the untrimmed name; CreateDirectory trims it afterwards.
        return SelectedNode != null
               && !string.IsNullOrWhiteSpace(NewDirectoryName)
               && !ContainsInvalidFileNameChars(NewDirectoryName);
    }

    private bool CanExportTreeToExcel()
    {
        return RootNodes.Count > 0;
    }

    private void CreateDirectory()
    {
        if (SelectedNode == null || string.IsNullOrWhiteSpace(NewDirectoryName))
        {
            return;
        }

        var newDirectoryName = NewDirectoryName.Trim();
        var path = Path.Combine(SelectedNode.Directory.FullName, newDirectoryName);

        // Paths of 260 characters or more, and folders that already exist, are ignored without a
        // message.
        if (path.Length >= 260)
        {
            return;
        }

        if (Directory.Exists(path))
        {
            return;
        }

        var createdDirectory = Directory.CreateDirectory(path);

        // Looks for a node already showing the new folder, matching full paths without case, so
        // the tree never gets two nodes for it.
        var existingChild = SelectedNode.Children.FirstOrDefault(
            x => string.Equals(
                x.Directory.FullName,
                createdDirectory.FullName,
                StringComparison.OrdinalIgnoreCase
            )
        );

        var newChild = existingChild ?? new DirectoryNode(createdDirectory);

        if (existingChild == null)
        {
            InsertChildSorted(SelectedNode, newChild);
        }

        // The parent is expanded and selection moves to the new folder; assigning SelectedNode
        // also tells the inspection service and raises Notify.
        SelectedNode.IsExpanded = true;

        if (SelectedNode is not null)
        {
            SelectedNode.IsSelected = false;
        }

        newChild.IsSelected = true;
        SelectedNode = newChild;
    }

    private void DeleteDirectory(DirectoryNode? node)
    {
        if (node == null)
        {
            return;
        }

        // The node's children are dropped before the folder and all its contents are removed from
        // disk.
        node.Children.Clear();

        // The folder itself is deleted, then the tree refreshes.
        var path = node.Directory.FullName;
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }

        // Every root reloads its children so the deleted node disappears from its parent.
        foreach (var root in RootNodes)
        {
            root.RefreshChildren();
        }
    }

    // --------------------
    // Excel Import / Export
    // --------------------
    private void ExportTreeToExcel()
    {
        if (RootNodes.Count == 0)
        {
            dialogService.Show(
                "You must set a root directory before exporting a Project Plan. Please set a root directory and try again.",
                "Export Failed"
            );
            return;
        }

        // Only the root's children are exported, not the root itself, so column A holds
        // first-level folders, and import puts them back under the chosen root.
        if (RootNodes[0].Children.Count == 0)
        {
            dialogService.Show(
                "You cannot export a Project Plan without any tasks or assets. Please add and try again.",
                "Export Failed"
            );
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            AddExtension = true,
            FileName = "Project Plan.xlsx"
        };

        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName))
        {
            return;
        }

        directoryTreeExcelService.Export(
            dlg.FileName,
            RootNodes[0].Children
        );
    }

    private void ImportTreeFromExcel()
    {
        if (RootNodes.Count == 0)
        {
            dialogService.Show(
                "You must set a root directory before importing a Project Plan. Please set a root directory and try again.",
                "Import Failed"
            );
            return;
        }

        var rootNode = RootNodes[0];

        // Import requires a root with no subfolders, so a plan never merges into existing folders.
        if (rootNode.Children.Any(x => x != null))
        {
            dialogService.Show(
                "You cannot import a Project Plan in a folder with an existing one. Please choose an empty folder and try again.",
                "Import Failed"
            );
            return;
        }

        var dlg = new OpenFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName))
        {
            return;
        }

        IEnumerable<DirectoryNode> imported;
        try
        {
            // Any failure while reading or parsing the workbook is shown in a dialog instead of
            // propagating; messages mentioning 'exceeds 260' are replaced with one fixed line.
            imported = directoryTreeExcelService.ImportValidated(
                dlg.FileName,
                rootNode.Directory.FullName
            );
        }
        catch (Exception ex)
        {
            var message = ex.Message;

            if (message.Contains("exceeds 260"))
            {
                message = "Path exceeds 260 characters.";
            }

            dialogService.Show(
                message,
                "Import Failed"
            );
            return;
        }

        var validation = directoryTreeImportValidator.Validate(
            imported,
            rootNode.Directory.FullName
        );

        if (!validation.IsValid)
        {
            // At most ten errors are shown, with a trailing '...' when more exist.
            var message = string.Join(
                Environment.NewLine,
                validation.Errors.Take(10)
            );

            if (message.Contains("exceeds 260"))
            {
                message = "Path exceeds 260 characters.";
            }

            if (validation.Errors.Count > 10)
            {
                message += $"{Environment.NewLine}...";
            }

            dialogService.Show(
                message,
                "Import Failed"
            );

            return;
        }

        // Folders are created only after validation succeeds; then the root reloads from disk and
        // becomes the selection.
        foreach (var node in imported.Where(x => x != null))
        {
            DirectoryTreeExcelService.CreateDirectoriesFromPlan(node);
        }

        rootNode.RefreshChildren();
        rootNode.IsExpanded = true;
        SelectedNode = rootNode;

        ExportTreeCmd.RaiseCanExecuteChanged();
    }

    // --------------------
    // Events / Refresh
    // --------------------
    private void RefreshCurrent()
    {
        // Only the selected node reloads; with no selection nothing happens.
        SelectedNode?.RefreshChildren();
    }

    private void UpdateLastNotification()
    {
        // Example: root C:\Plans\Job with C:\Plans\Job\A\B selected gives 'Job\A\B'; with nothing
        // selected only 'Job' remains, since concatenating a null string adds nothing.
        var inspectionPathRoot = RootNodes.FirstOrDefault()?.Directory.FullName ?? string.Empty;
        var inspectionPath =
            (RootNodes.FirstOrDefault()?.Directory.Name ?? string.Empty) +
            SelectedNode?.Directory.FullName.Replace(inspectionPathRoot, string.Empty);
        LastNotification.Update("${ProjectPlanItem}", inspectionPath ?? string.Empty);
        Notify?.Invoke(this, LastNotification);
    }
}
