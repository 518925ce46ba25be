/*
 * The other half of VersionService: reads the version from the entry assembly's informational
 * version (without build metadata), or its assembly version when that does not parse.
 */
using System.Reflection;
using SoldeNia.WPF.Infrastructure.Versioning;

namespace SoldeNia.ReviewStudio.Features.Version;

public partial class VersionService
{
    private static string GetVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionService).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
        return SoldeNiaVersion.TryParse(informational, out _) ? informational : assembly.GetName().Version!.ToString();
    }

    private static string GetDisplayVersion()
    {
        SoldeNiaVersion.TryParse(GetVersion(), out var version);
        return "v" + version;
    }
}
