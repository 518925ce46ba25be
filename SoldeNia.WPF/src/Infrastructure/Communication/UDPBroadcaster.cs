/*
 * Sends text as UTF-8 datagrams to the all-hosts broadcast address on a fixed port, through one
 * UdpClient kept for the object's lifetime. Only SendAsync works; every other interface member
 * throws NotSupportedException, so callers must not treat this type like a connectable device.
 */
using SoldeNia.WPF.Shared.Notifications;

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class UDPBroadcaster : INotifier, ISenderReceiver<CommunicationData>
    {
        private readonly IPAddress address = IPAddress.Parse("255.255.255.255");
        private readonly int port;
        /// <summary>
        /// EnableBroadcast is required for the socket to send to 255.255.255.255. The client stays
        /// unbound until the first send picks a local port.
        /// </summary>
        private readonly UdpClient udpClient = new() { EnableBroadcast = true };

        public UDPBroadcaster(int port)
        {
            this.port = port;
        }

        public event EventHandler<string>? DataReceived;

        public event EventHandler<bool>? IsConnectedChanged;

        public event EventHandler<bool>? IsSendingChanged;

        public event EventHandler<NotifyEventArgs>? Notify;

        /// <summary>
        /// Connection state and formatting members are not available on this type; any read or
        /// write throws.
        /// </summary>
        public CommunicatorAddress Address { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public string? Append { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool IsConnected => throw new NotSupportedException();
        public bool IsSending => throw new NotSupportedException();

        public Func<string, string>? Output { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public string? Prepend { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public string Status => throw new NotSupportedException();

        public Task<bool> ConnectAsync()
        {
            throw new NotSupportedException();
        }

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            throw new NotSupportedException();
        }

        public Task DisconnectAsync()
        {
            throw new NotSupportedException();
        }

        public Task SendAsync(CommunicationData data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data.ToString());
            // Each call builds the endpoint from the fixed address and the constructor's port. The
            // returned task completes when the datagram is handed to the socket, not when anyone
            // receives it.
            return udpClient.SendAsync(bytes, bytes.Length, new IPEndPoint(address, port));
        }

        public Task<string> SendSyncAsync(CommunicationData data)
        {
            throw new NotSupportedException();
        }
    }
}
