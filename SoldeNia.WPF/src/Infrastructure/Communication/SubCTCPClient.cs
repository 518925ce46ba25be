/*
 * TCP client engine: connects to an EthernetAddress, reads the stream in the background and
 * passes on each whole line, and writes sent text as ASCII. A closed or broken link disconnects.
 */
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SubCTCPClient : CommunicatorEngine
{
    private readonly DataAppender appender = new();
    private TcpClient? client;
    private CancellationTokenSource? cancel;

    protected override async Task OpenAsync(CommunicatorAddress address)
    {
        var ethernet = address as EthernetAddress ?? new EthernetAddress(address);
        client = new TcpClient(ethernet.Address.AddressFamily);
        await client.ConnectAsync(ethernet.Address, ethernet.Port);
        cancel = new CancellationTokenSource();
        _ = ReadAsync(client.GetStream(), cancel.Token);
    }

    protected override Task WriteAsync(string text) =>
        client!.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    protected override void Close()
    {
        cancel?.Cancel();
        client?.Dispose();
        client = null;
        appender.Clear();
    }

    private async Task ReadAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[4096];
        var reason = "Closed by the remote host";
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
                foreach (var line in appender.Add(Encoding.ASCII.GetString(buffer, 0, read)))
                    OnReceived(line);
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        if (!token.IsCancellationRequested) OnLost(reason);
    }
}
