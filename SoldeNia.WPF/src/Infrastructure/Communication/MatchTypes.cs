/*
 * Ways incoming data is matched: by header, by expression or by definition.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public enum MatchTypes
{
    Header,
    Expression,
    Defined
}
