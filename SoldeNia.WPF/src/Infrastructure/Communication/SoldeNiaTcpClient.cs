/*
 * Wraps a TcpClient behind ITcpClient; the client comes from the constructor or Start,
 * ConnectAsync needs one of them first, and Client and Close allow none.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SoldeNiaTcpClient : ITcpClient
    {
        private TcpClient tcpClient;

        public SoldeNiaTcpClient() { }
        public SoldeNiaTcpClient(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
        }

        public Socket Client => tcpClient?.Client;

        public void Close()
        {
            tcpClient?.Close();
        }

        public Task ConnectAsync(IPAddress address, int port) =>
            tcpClient.ConnectAsync(address, port);

        public void Start(AddressFamily family)
        {
            tcpClient = new TcpClient(family);
        }
    }
}
