/*
 * A data source or sink of the data source list: a communicator addressed by a CommunicatorAddress.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ICommunicator : ICommunicator<CommunicatorAddress>
{
}
