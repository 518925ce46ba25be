/*
 * Models a directory on another machine as a name linked to a parent. Paths are rebuilt by walking
 * up the Parent chain to a Root string. Subdirectory lists are observable and sorted by name when
 * set in bulk.
 */
using GalaSoft.MvvmLight;

using SoldeNia.WPF.Shared.Extensions;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class RemoteDirectoryInfo : ObservableObject
{
    public RemoteDirectoryInfo()
    { }

    public string FullName => GetFullPath();

    public bool IsExpanded { get; set; }

    public string Name { get; set; } = "New Directory";

    public RemoteDirectoryInfo Parent { get; set; }

    /// <summary>
    /// Without a parent, "\Name" is cut out of FullName: Root "data" and Name "logs" give FullName
    /// "data\logs" and ParentFullName "data".
    /// </summary>
    public string ParentFullName => Parent is null ?
                                    FullName.Replace(@"\" + Name, string.Empty) :
                                    Parent.FullName;

    public string Root { get; set; } = string.Empty;

    public ObservableCollection<RemoteDirectoryInfo> SubDirectories { get; } = new ObservableCollection<RemoteDirectoryInfo>();

    public void AddSubdirectory(RemoteDirectoryInfo dir)
    {
        dir.Parent = this;

        // Parent is reassigned even when a same-named entry already exists and this one is not
        // added.
        if (!SubDirectories.Any(d => d.Name == dir.Name))
            SubDirectories.Add(dir);
    }

    public string GetFullPath()
    {
        // Each part has its slashes trimmed and the parts are joined with a backslash. An empty
        // Root with Name "x" gives "\x", which the final trim turns into "x".
        string myName = Name.Trim('\\').Trim('/');

        string path = Parent is null ?
                        $"{Root.Trim('\\').Trim('/')}\\{myName}" :
                        $"{Parent.GetFullPath()}\\{myName}";

        return path.Trim('\\');
    }

    public void SetSubdirectories(IEnumerable<RemoteDirectoryInfo> dirs)
    {
        List<RemoteDirectoryInfo> sorted = dirs.OrderBy(d => d.Name).ToList();
        sorted.ForEach(d => d.Parent = this);
        SubDirectories.MakeEqualTo(sorted);

        RaisePropertyChanged(nameof(SubDirectories));
    }

    public void SetSubdirectories(IEnumerable<string> dirs)
    {
        IEnumerable<RemoteDirectoryInfo> remoteDirs = dirs.OrderBy(d => d).Select(d => new RemoteDirectoryInfo { Name = d, Parent = this });
        SubDirectories.MakeEqualTo(remoteDirs);

        RaisePropertyChanged(nameof(SubDirectories));

        SetSubdirectories(remoteDirs);
    }
}
