/*
 * A connectable sender and receiver: its address, the text put before and after what it sends, an
 * optional output shaping, its status, and the connection and sending state with their events.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IMiniCommunicator<TAddress, TData, TResult> : ISenderReceiver<TData>
{
    event EventHandler<bool> IsConnectedChanged;
    event EventHandler<bool> IsSendingChanged;

    TAddress? Address { get; set; }
    string? Append { get; set; }
    bool IsConnected { get; }
    bool IsSending { get; }
    Func<string, string>? Output { get; set; }
    string? Prepend { get; set; }
    string Status { get; }

    Task<bool> ConnectAsync();

    Task<bool> ConnectAsync(TAddress address);

    Task DisconnectAsync();

    Task<TResult> SendSyncAsync(TData data);
}
