/*
 * TCP listener abstraction: start on the default or a given endpoint, accept clients
 * asynchronously (the result may be null), and stop.
 */
using System.Net;
using System.Net.Sockets;

namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ITcpListener
{
    Socket Server { get; }

    Task<ITcpClient?> AcceptTcpClientAsync();

    void Start();

    void Start(IPAddress address, int port);

    void Stop();
}
