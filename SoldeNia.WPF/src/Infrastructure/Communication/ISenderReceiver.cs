/*
 * Sends data of type TK and reports incoming text. TK is contravariant, so a sender of a base type
 * also serves derived types.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ISenderReceiver<in TK>
{
    event EventHandler<string> DataReceived;

    Task SendAsync(TK data);
}
