/*
 * Merges text from any number of ISenderReceiver sources into one stream. Add hooks a source's
 * DataReceived, and each incoming chunk is cut into trimmed, non-empty lines. Each line is
 * re-raised as DataReceived with the original sender, plus a Notify tagged Routed when the
 * sender's ToString is "Presentation Data" and Receive otherwise. SendAsync raises both events
 * once, with this service as sender and the data's ToString text.
 */
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Shared.Unsorted;

public class DataRelayService :
    ISenderReceiver<CommunicationData>,
    IContainer<ISenderReceiver<CommunicationData>>,
    INotifier
{
    public event EventHandler<string>? DataReceived;
    public event EventHandler<NotifyEventArgs>? Notify;

    public void Add(ISenderReceiver<CommunicationData> notifier)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        notifier.DataReceived += Notifier_DataReceived;
    }

    public void Remove(ISenderReceiver<CommunicationData> notifier)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        notifier.DataReceived -= Notifier_DataReceived;
    }

    public Task SendAsync(CommunicationData data)
    {
        DataReceived?.Invoke(this, data.ToString());
        Notify?.Invoke(this, new NotifyEventArgs(data.ToString(), MessageTypes.Receive));
        return Task.CompletedTask;
    }

    private void Notifier_DataReceived(object? sender, string e)
    {
        // Individual incoming data strings can themselves contain sub-lines. Split them back
        // into actual lines so downstream consumers see one entry per line instead of one
        // entry per dispatched chunk.
        foreach (string line in e.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            // For example, the chunk "A\r\nB \n\n" splits into "A" and "B ", which trim to "A" and
            // "B". A line of only spaces survives the split but is dropped here.
            string trimmed = line.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                RelayData(sender, trimmed);
            }
        }
    }

    private void RelayData(object? sender, string e)
    {
        DataReceived?.Invoke(sender, e);

        try
        {
            if (string.Equals(sender?.ToString(), "Presentation Data"))
            {
                Notify?.Invoke(this, new NotifyEventArgs(e, MessageTypes.Routed));
            }
            else
            {
                Notify?.Invoke(this, new NotifyEventArgs(e, MessageTypes.Receive));
            }
        }
        catch (Exception ex)
        {
            // Exceptions from Notify handlers are written to the console and swallowed, so the
            // remaining lines of the chunk are still relayed.
            Console.WriteLine("DataRelayService.Notifier_DataReceived: delegate threw an exception.\n" + ex.ToString());
        }
    }
}
