/*
 * Presents a local directory tree for binding, where each node wraps one DirectoryInfo and fills
 * Children lazily. Expanding a node makes sure its children and grandchildren are read. A per-node
 * flag stops a level from being read twice until RefreshChildren clears it.
 */
using GalaSoft.MvvmLight;

using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace SoldeNia.WPF.Features.Eventing.Models;

public sealed class DirectoryNode : ObservableObject
{
    private bool hasLoadedChildren;

    private bool isExpanded;

    private bool isSelected;

    // A node loads its own children; those children load theirs only once this node is expanded,
    // so a tree is read one level ahead of what is shown and not walked whole.
    public DirectoryNode(DirectoryInfo directory, bool loadChildren = true)
    {
        Directory = directory ?? throw new ArgumentNullException(nameof(directory));
        Children = new ObservableCollection<DirectoryNode>();
        if (loadChildren)
            LoadChildren();
    }

    public ObservableCollection<DirectoryNode> Children { get; }

    public DirectoryInfo Directory { get; }

    public bool IsExpanded
    {
        get => this.isExpanded;

        set
        {
            // Set returns true only on a real change, so this runs once per change to expanded.
            // Grandchildren are read here so each visible child already holds its own children.
            if (Set(nameof(IsExpanded), ref this.isExpanded, value) && value)
            {
                LoadChildren();
                foreach (DirectoryNode child in Children)
                    child.LoadChildren();
            }
        }
    }

    public bool IsSelected
    {
        get => this.isSelected;
        set => Set(nameof(IsSelected), ref this.isSelected, value);
    }

    public string Name => string.IsNullOrWhiteSpace(Directory.Name) ? Directory.FullName : Directory.Name;

    public void LoadChildren()
    {
        if (this.hasLoadedChildren)
            return;

        // The flag is set before enumerating. A directory that throws, for example on access
        // denial, stays marked loaded with whatever children were added before the failure, and it
        // is not retried until RefreshChildren.
        this.hasLoadedChildren = true;
        Children.Clear();

        try
        {
            foreach (DirectoryInfo subDirectory in Directory.EnumerateDirectories().OrderBy(x => x.Name))
            {
                // New children read their own level at once only when this node is already
                // expanded; otherwise they wait for IsExpanded.
                Children.Add(new DirectoryNode(subDirectory, this.isExpanded));
            }
        }
        catch
        {
        }
    }

    public void RefreshChildren()
    {
        this.hasLoadedChildren = false;
        LoadChildren();
    }

    private static bool HasSubdirectories(DirectoryInfo directory)
    {
        try
        {
            return directory.EnumerateDirectories().Any();
        }
        catch
        {
            return false;
        }
    }
}
