/*
 * Sends one ASCII datagram to an address and blocks until a single reply arrives or the timeout
 * passes, then returns the reply's text. The async form only moves that blocking call onto the
 * thread pool.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SoldeNiaUdpSender()
    {
        private const int DefaultTimeout = 500;

        public static string SendSync(string data, EthernetAddress address, int timeout = DefaultTimeout)
        {
            using var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                ReceiveTimeout = timeout,
            };
            EndPoint endPoint = new IPEndPoint(address.Address, address.Port);
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(data);
                clientSocket.SendTo(bytes, endPoint);
            }
            catch (SocketException ex)
            {
                throw new SocketException(ex.ErrorCode);
            }

            try
            {
                byte[] buffer = new byte[1024];
                // ReceiveTimeout is in milliseconds, so with the default of 500 a silent device
                // makes ReceiveFrom throw a SocketException after half a second, and it is
                // rethrown with the same error code. endPoint is overwritten with the replier's
                // address, and at most 1024 bytes are read.
                int received = clientSocket.ReceiveFrom(buffer, ref endPoint);
                clientSocket.Close();
                return received == 0 ? string.Empty : Encoding.ASCII.GetString(buffer, 0, received);
            }
            catch (SocketException ex)
            {
                throw new SocketException(ex.ErrorCode);
            }
        }

        public static Task<string> SendSyncAsync(string data, EthernetAddress address, int timeout = DefaultTimeout)
        {
            return Task.Run(() =>
            {
                return SendSync(data, address, timeout);
            });
        }
    }
}
