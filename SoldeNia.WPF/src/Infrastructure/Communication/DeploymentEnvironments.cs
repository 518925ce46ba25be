/*
 * Release stages with fixed numeric values 0 to 4, so stored or compared numbers stay the same
 * even if members are reordered.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public enum DeploymentEnvironments
{
    /// <summary>
    ///     Daily builds
    /// </summary>
    Dev = 0,

    /// <summary>
    ///     Feature complete.
    /// </summary>
    Alpha = 1,

    /// <summary>
    ///     Released to a select group
    /// </summary>
    ReleaseCandidate = 2,

    /// <summary>
    ///     Released to customers
    /// </summary>
    Beta = 3,

    /// <summary>
    ///     Stable
    /// </summary>
    Production = 4
}
