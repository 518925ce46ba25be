/*
 * Server-side view of connected socket clients: connect, disconnect and per-socket data events,
 * plus listing clients and sending data to one of them.
 */
using System.Net.Sockets;

namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IClientCommunicator
{
    event EventHandler<Socket> ClientConnected;
    event EventHandler<Socket> ClientDisconnected;
    event EventHandler<Tuple<Socket, CommunicationData>>? DataReceivedFrom;

    IEnumerable<Socket> GetClients();
    Task SendToAsync(CommunicationData data, Socket client);
}
