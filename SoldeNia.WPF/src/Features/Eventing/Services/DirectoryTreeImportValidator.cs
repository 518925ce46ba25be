/*
 * Checks an imported folder tree before it is created under a target root, adding messages to a
 * result instead of throwing. Validate requires an existing root folder and at least one non-null
 * imported root, then ValidateNode recurses through each tree checking names and full path
 * lengths.
 */
using System.IO;

using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services;

public sealed class DirectoryTreeImportValidator
{
	private const int MaxComponentLength = 255;
	private const int MaxPathLength = 260;

	public ProjectPlanValidationResult Validate(IEnumerable<DirectoryNode> importedRoots, string targetRootPath)
	{
		ArgumentNullException.ThrowIfNull(importedRoots);
		ArgumentException.ThrowIfNullOrWhiteSpace(targetRootPath);

		var result = new ProjectPlanValidationResult();

		if (!Directory.Exists(targetRootPath))
		{
			result.Errors.Add("The selected root folder does not exist: " + targetRootPath);
			return result;
		}


		// Null roots are dropped, so a list holding only nulls gets the no-importable-folders
		// error.
		var roots = importedRoots.Where(x => x is not null).ToList();

		if (roots.Count == 0)
		{
			result.Errors.Add("The spreadsheet does not contain any importable folders.");
			return result;
		}

		foreach (var root in roots)
			ValidateNode(root, targetRootPath, result);

		return result;
	}

	private static string BuildRelativePath(DirectoryNode node)
	{
		var parts = new Stack<string>();

		// Climbs parents until one is null or blank-named. The stack reverses the order, so folder
		// c under b under a yields a\b\c on Windows.
		for (var current = node.Directory; current is not null && !string.IsNullOrWhiteSpace(current.Name); current = current.Parent)
			parts.Push(current.Name);

		return Path.Combine([.. parts]);
	}

	private static void ValidateNode(DirectoryNode node, string targetRootPath, ProjectPlanValidationResult result)
	{
		var name = node.Name?.Trim() ?? string.Empty;

		// A blank name adds one error and its children are not checked.
		if (string.IsNullOrWhiteSpace(name))
		{
			result.Errors.Add("A folder row contains a blank directory name.");
			return;
		}

		// The checks below do not return, so one name can add several errors and its children are
		// still checked.
		if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			result.Errors.Add($"'{name}' contains invalid filename characters.");

		if (name.Length > MaxComponentLength)
			result.Errors.Add($"'{name}' exceeds the {MaxComponentLength}-character folder-name limit.");

		// An absolute path already under the target root (case-insensitive prefix) is used as is;
		// any other is rebuilt from ancestor names.
		var expectedPath = node.Directory.FullName;
		if (!Path.IsPathFullyQualified(expectedPath)
			|| !expectedPath.StartsWith(targetRootPath, StringComparison.OrdinalIgnoreCase))
			expectedPath = Path.Combine(targetRootPath, BuildRelativePath(node));

		// Because the test is >=, a path of exactly 260 characters is reported.
		if (expectedPath.Length >= MaxPathLength)
			result.Errors.Add($"Path exceeds {MaxPathLength} characters: {expectedPath}");

		foreach (var child in node.Children.Where(x => x is not null))
			ValidateNode(child, targetRootPath, result);
	}
}
