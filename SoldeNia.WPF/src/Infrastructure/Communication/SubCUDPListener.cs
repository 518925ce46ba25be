/*
 * Receives UDP datagrams on one port in a background loop and raises each datagram's sender and
 * ASCII text as an event. The constructor binds the port at once. StartAsync begins the loop, and
 * Stop cancels it and closes the socket; both share the token source and the client field.
 */
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SubCUDPListener : IDisposable
    {
        private readonly int port;
        private CancellationTokenSource tokenSource = new();
        private CancellationToken token;
        private UdpClient udpClient;

        public SubCUDPListener(int port)
        {
            udpClient = new UdpClient(port);
            this.port = port;
        }

        public event EventHandler<(System.Net.IPEndPoint, string)> DataReceived;

        public bool IsStarted { get; private set; }

        public void Dispose()
        {
            // Ending the loop first keeps it from binding the port again once the client is closed.
            tokenSource.Cancel();
            try
            {
                udpClient.Close();
            } catch
            {
                Console.WriteLine();
            }
            try
            {
                udpClient.Dispose();
            }
            catch
            {
                Console.WriteLine();
            }
        }

        public void StartAsync()
        {
            // A fresh token source on each start lets the listener be started again after Stop has
            // cancelled the previous one.
            tokenSource = new CancellationTokenSource();
            token = tokenSource.Token;
            IsStarted = true;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation and other receive errors land in the empty catch below; the
                        // loop then checks the token again and ends once it is cancelled.
                        var result = await udpClient.ReceiveAsync(token);
                        DataReceived?.Invoke(this, (result.RemoteEndPoint, Encoding.ASCII.GetString(result.Buffer)));
                    } catch (ObjectDisposedException) when (!token.IsCancellationRequested)
                    {
                        // A closed client, as after Stop followed by a new start, is replaced by a
                        // new one bound to the same port, so the loop keeps receiving.
                        udpClient = new UdpClient(port);
                    }
                    catch
                    {
                    }
                }
            });
        }

        public void Stop()
        {
            IsStarted = false;
            tokenSource.Cancel();
            try
            {
                udpClient.Close();
                udpClient.Dispose();
            } catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
