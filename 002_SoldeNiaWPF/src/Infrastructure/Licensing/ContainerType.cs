/*
 * Licensing container kinds. CmDongle is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Infrastructure.Licensing;

public enum ContainerType
{
    CmDongle,
    CmAct,
    CmCloud
}
