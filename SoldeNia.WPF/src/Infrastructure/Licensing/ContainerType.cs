/*
 * Licensing container kinds. CmDongle is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Infrastructure.Licensing;

public enum ContainerType
{
    CmDongle,
    CmAct,
    CmCloud,
    // The names the licence tool uses for the same kinds.
    Dongle = CmDongle,
    Virtual = CmAct,
    Cloud = CmCloud
}
