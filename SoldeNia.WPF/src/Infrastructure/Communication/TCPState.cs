/*
 * Holds per-connection progress for reading a TCP message in pieces: the chunk buffer, the byte
 * counts and the text built so far.
 */
using System.Net.Sockets;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class TCPState
    {
        public byte[] Buffer { get; set; } = new byte[BufferSize];

        public int BytesReceived { get; set; }

        /// <summary>
        /// MessageSize starts at -1, so this value is negative until a size is set; with a size of
        /// 10 and 4 bytes received, it is 6.
        /// </summary>
        public int BytesRemaining { get => MessageSize - BytesReceived; }

        public Socket? Client { get; set; }

        public StringBuilder Message { get; } = new StringBuilder();

        public int MessageSize { get; set; } = -1;

        public static int BufferSize { get; set; } = 4;
    }
}
