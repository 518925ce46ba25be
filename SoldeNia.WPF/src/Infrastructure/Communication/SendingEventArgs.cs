/*
 * Event data telling whether a send is in progress and whether it is synchronous or asynchronous.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;
public class SendingEventArgs(SendingEventArgs.SendingTypes sendingType, bool isSending)
    : EventArgs
{
    public bool IsSending { get; set; } = isSending;

    public SendingTypes SendingType { get; set; } = sendingType;

    public enum SendingTypes
    {
        Sync,
        Async,
    }
}
