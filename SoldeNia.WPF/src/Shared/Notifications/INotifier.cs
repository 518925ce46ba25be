/*
 * Sending side of notifications: raises Notify with NotifyEventArgs.
 */
namespace SoldeNia.WPF.Shared.Notifications;

public interface INotifier
{
    event EventHandler<NotifyEventArgs> Notify;
}
