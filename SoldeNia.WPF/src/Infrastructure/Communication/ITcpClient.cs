/*
 * TCP client abstraction exposing its Socket, with start by address family, asynchronous connect
 * to an address and port, and close.
 */
using System.Net;
using System.Net.Sockets;

namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ITcpClient
{
    Socket Client { get; }

    void Close();

    Task ConnectAsync(IPAddress address, int port);

    void Start(AddressFamily family);
}
