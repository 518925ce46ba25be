/*
 * Serial port abstraction with line settings (baud rate, DTR, RTS), open and close, text reads and
 * writes, a data-arrived event, and disposal.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface ISerialPort : IDisposable
{
    event EventHandler DataReceived;

    int BaudRate { get; set; }
    bool DtrEnable { get; set; }
    bool IsOpen { get; }
    string PortName { get; set; }
    bool RtsEnable { get; set; }

    void Close();

    void DiscardInBuffer();

    void Open();

    string ReadExisting();

    void Write(string data);
}
