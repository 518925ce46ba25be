/*
 * Compares remote directories by the full path built up their parent chain, rebuilt on each call,
 * so same-named folders under different parents differ.
 */
using System.Diagnostics.CodeAnalysis;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class RemoteDirectoryInfoPathComparer : IEqualityComparer<RemoteDirectoryInfo>
{
    public bool Equals(RemoteDirectoryInfo x, RemoteDirectoryInfo y)
    {
        return x?.GetFullPath() == y?.GetFullPath();
    }

    public int GetHashCode([DisallowNull] RemoteDirectoryInfo obj)
    {
        return obj.GetFullPath().GetHashCode();
    }
}
