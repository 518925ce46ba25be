/*
 * UDP engine: a socket on a port chosen by the system, tied to one IP and port; sent text goes
 * there as one ASCII datagram and each datagram that comes back from there is passed on.
 */
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SubCUDP : CommunicatorEngine
{
    private UdpClient? udp;
    private CancellationTokenSource? cancel;

    protected override Task OpenAsync(CommunicatorAddress address)
    {
        var ethernet = address as EthernetAddress ?? new EthernetAddress(address);
        udp = new UdpClient(ethernet.Address.AddressFamily);
        udp.Connect(ethernet.Address, ethernet.Port);
        cancel = new CancellationTokenSource();
        _ = ReceiveAsync(udp, cancel.Token);
        return Task.CompletedTask;
    }

    protected override Task WriteAsync(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        return udp!.SendAsync(bytes, bytes.Length);
    }

    protected override void Close()
    {
        cancel?.Cancel();
        udp?.Dispose();
        udp = null;
    }

    private async Task ReceiveAsync(UdpClient socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveAsync(token);
                OnReceived(Encoding.ASCII.GetString(result.Buffer));
            }
            catch (SocketException)
            {
                // An unreachable peer answers an earlier datagram with an error; keep listening.
            }
            catch
            {
                return;
            }
        }
    }
}
