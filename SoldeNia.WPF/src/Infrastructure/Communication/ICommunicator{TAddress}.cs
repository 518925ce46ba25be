/*
 * A communicator reached at an address of type TAddress that sends CommunicationData and answers
 * a synchronous send with text.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ICommunicator<TAddress> : IMiniCommunicator<TAddress, CommunicationData, string>
{
}
