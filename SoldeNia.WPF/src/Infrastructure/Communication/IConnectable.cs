/*
 * Connect reports success as a bool, and every connection change is announced through
 * ConnectionChanged.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IConnectable
{
    event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

    bool IsConnected { get; }

    bool Connect();

    void Disconnect();
}
