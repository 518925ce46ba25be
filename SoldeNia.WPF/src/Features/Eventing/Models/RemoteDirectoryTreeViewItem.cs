/*
 * Wraps a RemoteDirectoryInfo tree for a tree view and adds observable expand and select state to
 * it. The constructor wraps the whole subdirectory tree recursively. The two SetSubdirectories
 * overloads replace the children both in the observable SubDirectories list and in the wrapped
 * RemoteDirectoryInfo.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class RemoteDirectoryTreeViewItem : ObservableObject
    {
        private RemoteDirectoryInfo dir;
        private bool expanded;
        private bool selected;

        public ObservableCollection<RemoteDirectoryTreeViewItem> SubDirectories { get; } = new();

        public RemoteDirectoryTreeViewItem(RemoteDirectoryInfo dir)
        {
            Directory = dir;
            var subdirs = dir.SubDirectories.Select(d => new RemoteDirectoryTreeViewItem(d));
            SubDirectories.AddRange(subdirs);
        }

        public RemoteDirectoryInfo Directory
        {
            get => dir;
            set => Set(ref dir, value);
        }

        public bool IsExpanded
        {
            get => expanded;
            set => Set(ref expanded, value);
        }

        public bool IsSelected
        {
            get => selected;
            set => Set(ref selected, value);
        }

        /// <summary>
        /// Sorts the children by name and sets this directory as their parent before they replace
        /// SubDirectories; the wrapped model receives them in the order they were passed in.
        /// </summary>
        public void SetSubdirectories(IEnumerable<RemoteDirectoryTreeViewItem> dirs)
        {
            var sortedDirs = dirs.OrderBy(d => d.Directory.Name).ToList();
            sortedDirs.ForEach(d => d.Directory.Parent = Directory);
            SubDirectories.MakeEqualTo(sortedDirs);
            RaisePropertyChanged(nameof(SubDirectories));
            Directory.SetSubdirectories(dirs.Select(d => d.Directory));
        }

        /// <summary>
        /// Builds a new item for each name, each with this directory as Parent, sorted with the
        /// default string order.
        /// </summary>
        public void SetSubdirectories(IEnumerable<string> dirs)
        {
            var newDirs = dirs.OrderBy(d => d).Select(d => new RemoteDirectoryTreeViewItem(new RemoteDirectoryInfo()
            {
                Name = d,
                Parent = Directory
            }));
            SubDirectories.MakeEqualTo(newDirs);
            RaisePropertyChanged(nameof(SubDirectories));
            Directory.SetSubdirectories(newDirs.Select(d => d.Directory));
        }

        /// <summary>
        /// Returns the wrapped directory's full path, so an item shows as its path wherever
        /// ToString is used.
        /// </summary>
        public override string ToString()
        {
            return Directory.GetFullPath();
        }
    }
}
