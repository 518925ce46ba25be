/*
 * Treats two tree items as equal when their directories have the same Name, ignoring the rest of
 * the path.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class RemoteDirectoryTreeViewItemComparer : IEqualityComparer<RemoteDirectoryTreeViewItem>
    {
        public bool Equals(RemoteDirectoryTreeViewItem? x, RemoteDirectoryTreeViewItem? y)
        {
            // Two null items compare equal.
            return x?.Directory.Name == y?.Directory.Name;
        }

        public int GetHashCode([DisallowNull] RemoteDirectoryTreeViewItem obj)
        {
            // A null Name hashes to 0, which keeps the hash consistent with Equals.
            return obj.Directory?.Name?.GetHashCode() ?? 0;
        }
    }
}
