/*
 * A matcher that can also connect and is bound to a named COM port.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ISerialMatcher : IConnectable, IMatcher
{
    string ComPort { get; set; }
}
