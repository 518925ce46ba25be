/*
 * The address of a serial source: the port name and the baud rate, also kept as text entries.
 */
using System.Globalization;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SerialAddress : CommunicatorAddress
{
    public SerialAddress(string port, int baud)
    {
        Port = port;
        BaudRate = baud;
        Add("Port", port);
        Add("BaudRate", baud.ToString(CultureInfo.InvariantCulture));
    }

    public int BaudRate { get; }
    public string Port { get; }
}
