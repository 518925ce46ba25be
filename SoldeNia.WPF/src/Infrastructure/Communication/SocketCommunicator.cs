/*
 * Wraps one client socket of a shared IClientCommunicator. Sends go through the communicator
 * addressed to that socket, and incoming data from all clients is filtered so only messages from
 * this socket's remote endpoint raise DataReceived. Once that socket disconnects, it stops listening.
 */
using System.Net.Sockets;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SocketCommunicator : ISenderReceiver<string>
{
    private readonly IClientCommunicator server;
    private readonly Socket socket;

    public SocketCommunicator(IClientCommunicator server, Socket socket)
    {
        this.server = server;
        this.socket = socket;
        server.DataReceivedFrom += this.Server_DataReceivedFrom;
        server.ClientDisconnected += this.Server_ClientDisconnected;
    }

    public event EventHandler<string>? DataReceived;

    public Task SendAsync(string data)
    {
        return server.SendToAsync(data, socket);
    }

    private void Server_ClientDisconnected(object? sender, Socket e)
    {
        if (e == this.socket)
        {
            server.DataReceivedFrom -= this.Server_DataReceivedFrom;
            server.ClientDisconnected -= this.Server_ClientDisconnected;
        }
    }

    private void Server_DataReceivedFrom(object? sender, Tuple<Socket, CommunicationData> e)
    {
        var endPoint = e.Item1.RemoteEndPoint;
        // A sender with no remote endpoint never matches.
        if (endPoint != null && endPoint.Equals(this.socket.RemoteEndPoint))
        {
            DataReceived?.Invoke(this, e.Item2.ToString());
        }
    }
}
