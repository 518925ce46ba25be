/*
 * Compares remote directories by Name alone, ignoring parents, so same-named folders in different
 * places are equal; a null name hashes to 0.
 */
using System.Diagnostics.CodeAnalysis;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class RemoteDirectoryInfoNameComparer : IEqualityComparer<RemoteDirectoryInfo>
{
    public bool Equals(RemoteDirectoryInfo? x, RemoteDirectoryInfo? y)
    {
        return x?.Name == y?.Name;
    }

    public int GetHashCode([DisallowNull] RemoteDirectoryInfo obj)
    {
        return obj.Name?.GetHashCode() ?? 0;
    }
}
