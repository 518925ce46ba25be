using SoldeNia.WPF.Infrastructure.Versioning;

namespace SoldeNia.ReviewStudio.Features.Version;

public partial class VersionService : IVersionService
{
    public string? Version
        => GetVersion();

    public string? DisplayVersion
        => GetDisplayVersion();
}
