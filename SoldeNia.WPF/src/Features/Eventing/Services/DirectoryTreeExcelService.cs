/*
 * Turns a folder tree into a one-sheet Excel workbook and back, and creates on disk the folders a
 * parsed tree describes. Export walks each root depth first, loading subfolders as it goes, and
 * writes one row per folder. Each row holds that folder's full chain of names, one column per
 * depth level. Import reads the first worksheet row by row, treating column n as depth n-1, and
 * rebuilds nodes under an optional base path, merging rows that repeat a name at the same place.
 * ImportValidated rejects sheets with no names before calling Import, and
 * CreateDirectoriesFromPlan then writes the parsed tree to disk.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using SoldeNia.WPF.Features.Eventing.Models;

#endregion

namespace SoldeNia.WPF.Features.Eventing.Services;

// This service only supports simple ProjectPlan workbooks:
// One worksheet
// One row per directory branch
// Only directory columns are supported
// No headers
// No directory attributes columns
// Every Excel column is treated as a depth level
public sealed class DirectoryTreeExcelService
{
    public DirectoryTreeExcelService()
    {
        // EPPlus requires a license setting before packages are used, so it is set here, before
        // any import or export on this instance.
        ExcelPackage.License.SetNonCommercialOrganization("X1A");
    }

    /// <summary>
    /// Walks the tree depth first, creating each missing folder before its children.
    /// Directory.CreateDirectory also builds any missing parents, existing folders are left as they
    /// are, and null children are skipped.
    /// </summary>
    public static void CreateDirectoriesFromPlan(DirectoryNode node)
    {
        if (node is null)
        {
            throw new ArgumentNullException(nameof(node));
        }

        if (!node.Directory.Exists)
        {
            Directory.CreateDirectory(node.Directory.FullName);
        }

        foreach (var child in node.Children.Where(x => x != null))
        {
            CreateDirectoriesFromPlan(child);
        }
    }

    public void Export(
        string filePath,
        IEnumerable<DirectoryNode> rootNodes
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(rootNodes);

        // Materialized into a list because the flattening is lazy and loads subfolders from disk
        // while it runs, and the loop below needs Count.
        var rows = FlattenExplicitRows(rootNodes)
            .ToList();

        using var package = new ExcelPackage();
        var worksheet = package.Workbook.Worksheets.Add("ProjectPlan");

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];

            for (var columnIndex = 0; columnIndex < row.Length; columnIndex++)
            {
                // EPPlus cells are 1-based, so entry 0 of row 0 lands in A1. Rows differ in
                // length, so shorter rows leave their trailing cells empty.
                worksheet.Cells[rowIndex + 1, columnIndex + 1].Value = row[columnIndex];
            }
        }

        // An empty plan leaves the sheet without cells, and so without a dimension to fit.
        if (worksheet.Dimension is not null)
            worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
        package.SaveAs(new FileInfo(filePath));
    }

    public ObservableCollection<DirectoryNode> Import(
        string filePath,
        string? rootBasePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Excel file not found.", filePath);
        }

        using var package = new ExcelPackage(new FileInfo(filePath));

        // The first sheet is read whatever its name.
        var worksheet = package.Workbook.Worksheets.FirstOrDefault()
                        ?? throw new InvalidOperationException("Worksheet 'ProjectPlan' was not found.");

        var roots = new ObservableCollection<DirectoryNode>();

        // An empty sheet gives an empty tree here, while ImportValidated treats it as an error.
        if (worksheet.Dimension is null)
        {
            return roots;
        }

        // Holds, per depth, the node a later row falls back to when it leaves the parent column
        // blank; it carries over from row to row.
        var deepestNodeByDepth = new Dictionary<int, DirectoryNode>();

        for (var row = 1; row <= worksheet.Dimension.Rows; row++)
        {
            var rowNodesByDepth = new Dictionary<int, DirectoryNode>();
            var deepestDepthInRow = -1;

            for (var col = 1; col <= worksheet.Dimension.Columns; col++)
            {
                var name = worksheet.Cells[row, col].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Column A is depth 0, so a name in column C sits two levels below the top.
                var depth = col - 1;
                deepestDepthInRow = Math.Max(deepestDepthInRow, depth);

                DirectoryNode? parent = null;

                // The node one column to the left in this row wins; otherwise the last node kept
                // at that depth from earlier rows is used; otherwise the name becomes a root.
                // Example: rows 'A | B' then ' | C' put C under A, because the second row has
                // nothing at depth 0 and falls back to A.
                if (rowNodesByDepth.TryGetValue(depth - 1, out var currentRowParent))
                {
                    parent = currentRowParent;
                }
                else if (deepestNodeByDepth.TryGetValue(depth - 1, out var previousRowParent))
                {
                    parent = previousRowParent;
                }

                // Repeated names merge: exported rows 'A', 'A | B', 'A | B | C' all resolve to the
                // same A and B nodes, giving one chain rather than three copies.
                var node = FindOrCreateNode(
                    roots,
                    parent,
                    name,
                    rootBasePath
                );

                rowNodesByDepth[depth] = node;
            }

            // A row with no names changes nothing, so the fallback chain from the row above
            // survives blank lines.
            if (deepestDepthInRow < 0)
            {
                continue;
            }

            foreach (var pair in rowNodesByDepth)
            {
                deepestNodeByDepth[pair.Key] = pair.Value;
            }

            // Depths past this row's deepest column are dropped, so a later row cannot attach to a
            // branch this row has left. For 'A | B | C' followed by 'D', D's row removes depths 1
            // and 2.
            var nodeDepthsToRemove = deepestNodeByDepth.Keys
                .Where(depth => depth > deepestDepthInRow)
                .ToList();

            foreach (var depthToRemove in nodeDepthsToRemove)
            {
                deepestNodeByDepth.Remove(depthToRemove);
            }
        }

        return roots;
    }

    public ObservableCollection<DirectoryNode> ImportValidated(
        string filePath,
        string? rootBasePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Excel file not found.", filePath);
        }

        using var package = new ExcelPackage(new FileInfo(filePath));

        var worksheet = package.Workbook.Worksheets.FirstOrDefault()
                        ?? throw new InvalidOperationException(
                            "The workbook does not contain a worksheet."
                        );

        if (worksheet.Dimension is null)
        {
            throw new InvalidOperationException("The worksheet is empty.");
        }

        var hasDirectoryRows = false;

        // Scans only until the first non-blank cell; the file is then opened again by Import for
        // the actual parsing.
        for (var row = 1; row <= worksheet.Dimension.Rows; row++)
        {
            for (var col = 1; col <= worksheet.Dimension.Columns; col++)
            {
                if (!string.IsNullOrWhiteSpace(worksheet.Cells[row, col].Text))
                {
                    hasDirectoryRows = true;
                    break;
                }
            }

            if (hasDirectoryRows)
            {
                break;
            }
        }

        if (!hasDirectoryRows)
        {
            throw new InvalidOperationException("The worksheet does not contain any directory rows.");
        }

        return Import(
            filePath,
            rootBasePath
        );
    }

    // ============================================================
    // Private Methods
    // ============================================================

    // --------------------
    // Import Helpers
    // --------------------
    private static string BuildFullPath(
        DirectoryNode? parent,
        string name,
        string? rootBasePath)
    {
        // With rootBasePath a top-level name goes under it; without one the bare name is a
        // relative path, which DirectoryInfo resolves against the process's current directory.
        if (parent is null)
        {
            return string.IsNullOrWhiteSpace(rootBasePath)
                ? name
                : Path.Combine(rootBasePath, name);
        }

        return Path.Combine(parent.Directory.FullName, name);
    }

    private static DirectoryNode FindOrCreateNode(
        ObservableCollection<DirectoryNode> roots,
        DirectoryNode? parent,
        string name,
        string? rootBasePath)
    {
        // Siblings are searched among the parent's children, or among the roots for a top-level
        // name, ignoring case.
        var children = parent?.Children ?? roots;

        var existing = children.FirstOrDefault(x =>
            string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        var fullPath = BuildFullPath(parent, name, rootBasePath);

        var node = new DirectoryNode(new DirectoryInfo(fullPath));
        // The new node starts with no children, so only later rows of the workbook fill it.
        node.Children.Clear();
        children.Add(node);

        return node;
    }

    // --------------------
    // Flatten / Write Helpers
    // --------------------
    private static IEnumerable<string[]> FlattenExplicitRows(
        IEnumerable<DirectoryNode> roots)
    {
        foreach (var root in roots)
        {
            foreach (var path in FlattenExplicitRowsRecursive(
                         root,
                         new List<string>()))
            {
                yield return path;
            }
        }
    }

    private static IEnumerable<string[]> FlattenExplicitRowsRecursive(
        DirectoryNode node,
        List<string> currentPath)
    {
        currentPath.Add(node.Name);

        // Every node becomes its own explicit row
        yield return currentPath.ToArray();

        foreach (var child in GetRealChildren(node))
        {
            // Each child gets its own copy of the path so siblings never see each other's names;
            // with one shared list, B's row after sibling A would read 'Root | A | B'.
            foreach (var path in FlattenExplicitRowsRecursive(
                         child,
                         [.. currentPath]))
            {
                yield return path;
            }
        }
    }

    private static IEnumerable<DirectoryNode> GetRealChildren(DirectoryNode? node)
    {
        if (node is not null)
        {
            // A folder not yet expanded in the tree has its subfolders read here.
            node.LoadChildren();
            return node.Children.Where(x => x != null);
        }

        // A null node stops the export with an exception.
        throw new ArgumentNullException(nameof(node));
    }
}
