/*
 * Raises Received with each incoming value of type T.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IReceiver<T>
{
    event EventHandler<T> Received;
}
