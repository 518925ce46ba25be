/*
 * Receiving side of notifications: handles a sender together with its NotifyEventArgs.
 */
namespace SoldeNia.WPF.Shared.Notifications;

public interface INotifiable
{
    void ReceiveNotification(object sender, NotifyEventArgs e);
}
