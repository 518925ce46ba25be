using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication;
public class ObservableUDPBroadcaster : ObservableObject, ICommunicator, ICommunicator<CommunicatorAddress>, ISenderReceiver<CommunicationData> {
    private readonly UdpClient udpClient;
    private readonly IPAddress address;
    private int port;

    public ObservableUDPBroadcaster(int port = 0)
    {
        // EnableBroadcast must be on for the socket to send to the broadcast address.
        udpClient = new UdpClient() { EnableBroadcast = true };
        address = IPAddress.Parse("255.255.255.255");
        this.port = port;
    }
    public event EventHandler<string> DataReceived;

    public event EventHandler<bool> IsConnectedChanged;

    public event EventHandler<bool> IsSendingChanged;

    public event EventHandler<NotifyEventArgs> Notify;

    public CommunicatorAddress Address {
        get => new EthernetAddress(address, port, "");
        set => throw new NotSupportedException();
    }

    public string Append { get; set; }

    /// <summary>
    /// Port 0, the default, means no destination has been set.
    /// </summary>
    public bool IsConnected => port != 0;

    public bool IsSending => IsConnected;
    public int Port { get => port; set => Set(nameof(Port), ref port, value); }
    [JsonIgnore]
    public Func<string, string> Output { get; set; } = s => s;

    public string Prepend { get; set; }

    public string Status => ToString();

    public Task<bool> ConnectAsync()
    {
        return Task.FromResult(true);
    }

    public Task<bool> ConnectAsync(CommunicatorAddress address)
    {
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        return Task.CompletedTask;
    }

    public Task SendAsync(CommunicationData data)
    {
        // A null payload is skipped silently, while an unset port throws.
        if (data is null) { return Task.CompletedTask; }
        if (port == 0) {
            throw new InvalidOperationException("Port must be set before sending.");
        }
        // data becomes text through its ToString, and a null Prepend or Append adds nothing.
        // Example: Prepend "$", data "A,1" and Append "\r\n" send the bytes of "$A,1\r\n".
        var bytes = Encoding.UTF8.GetBytes(Prepend + data + Append);
        return udpClient.SendAsync(bytes, bytes.Length, new IPEndPoint(address, port));
    }

    public Task<string> SendSyncAsync(CommunicationData data) {
        throw new NotSupportedException();
    }

    public override string ToString()
    {
        return $"UDP Broadcast {address} @ {Port}";
    }
}
