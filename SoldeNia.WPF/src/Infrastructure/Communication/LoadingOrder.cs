/*
 * Load priority levels, ordered from First (0) to Last (4).
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public enum LoadingOrder
{
    First,
    High,
    Normal,
    Low,
    Last
}
