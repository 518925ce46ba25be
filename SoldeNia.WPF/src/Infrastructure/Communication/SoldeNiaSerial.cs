/*
 * Serial engine over SoldeNiaSerialPort: opens the port of a SerialAddress with the DTR and RTS
 * settings, writes sent text (the data timeout bounds each write, then it sleeps SleepAfterSend),
 * and passes on received text either as whole lines ended by the terminator or, when not waiting
 * for a newline, as it arrives. A synchronous send waits MasterTimeout for the reply.
 */
using System.IO;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SoldeNiaSerial(DataAppender appender) : CommunicatorEngine
{
    private ISerialPort? port;

    public TimeSpan DataTimeout { get; set; } = TimeSpan.FromMilliseconds(500);
    public bool DTREnable { get; set; }
    public TimeSpan MasterTimeout { get; set; } = TimeSpan.FromSeconds(1);
    public bool RTSEnable { get; set; }
    public TimeSpan SleepAfterSend { get; set; }
    public bool WaitForNewLine { get; set; } = true;

    public string Terminator
    {
        get => appender.Terminator;
        set => appender.Terminator = value;
    }

    protected override TimeSpan ReplyTimeout => MasterTimeout;

    protected override Task OpenAsync(CommunicatorAddress address)
    {
        var serial = address as SerialAddress ?? throw new ArgumentException("A serial address is needed.", nameof(address));
        var opened = new SoldeNiaSerialPort { PortName = serial.Port, BaudRate = serial.BaudRate, DtrEnable = DTREnable, RtsEnable = RTSEnable };
        if (DataTimeout > TimeSpan.Zero) opened.WriteTimeout = (int)DataTimeout.TotalMilliseconds;
        port = opened;
        port.DataReceived += (_, _) => Received(opened);
        port.Open();
        return Task.CompletedTask;
    }

    protected override async Task WriteAsync(string text)
    {
        port!.Write(text);
        if (SleepAfterSend > TimeSpan.Zero) await Task.Delay(SleepAfterSend);
    }

    protected override void Close()
    {
        port?.Dispose();
        port = null;
        appender.Clear();
    }

    private void Received(ISerialPort from)
    {
        try
        {
            var text = from.ReadExisting();
            foreach (var line in WaitForNewLine ? appender.Add(text) : [text])
                OnReceived(line);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // The port was closed while data was arriving.
        }
    }
}
