/*
 * Provides the version string and a display form of it.
 */
namespace SoldeNia.WPF.Infrastructure.Versioning
{
    public interface IVersionService
    {
        string DisplayVersion { get;  }
        string Version { get; }
    }
}
