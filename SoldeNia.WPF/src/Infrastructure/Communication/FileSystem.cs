/*
 * File system families. Any is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public enum FileSystem
{
    Any,
    Windows,
    Unix,
    Both
}
