/*
 * Base of the communicator engines (TCP client, UDP, serial). It keeps the address, the text put
 * around what is sent and the connection and sending state; a send writes each step wrapped in
 * Prepend and Append and waits the step's time, and received text comes out through DataReceived.
 */
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication;

public abstract class CommunicatorEngine : ICommunicator, INotifier
{
    private bool isConnected;
    private bool isSending;
    private TaskCompletionSource<string>? reply;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<bool>? IsConnectedChanged;
    public event EventHandler<bool>? IsSendingChanged;
    public event EventHandler<NotifyEventArgs>? Notify;

    public CommunicatorAddress? Address { get; set; }
    public string? Append { get; set; } = string.Empty;
    public Func<string, string>? Output { get; set; }
    public string? Prepend { get; set; } = string.Empty;
    public string Status { get; private set; } = "Disconnected";

    public bool IsConnected
    {
        get => isConnected;
        private set
        {
            if (isConnected == value) return;
            isConnected = value;
            IsConnectedChanged?.Invoke(this, value);
        }
    }

    public bool IsSending
    {
        get => isSending;
        private set
        {
            if (isSending == value) return;
            isSending = value;
            IsSendingChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// How long a synchronous send waits for a reply after its steps' own waits.
    /// </summary>
    protected virtual TimeSpan ReplyTimeout => TimeSpan.Zero;

    public Task<bool> ConnectAsync() => Address is null ? Task.FromResult(false) : ConnectAsync(Address);

    public async Task<bool> ConnectAsync(CommunicatorAddress address)
    {
        await DisconnectAsync();
        try
        {
            await OpenAsync(address);
        }
        catch (Exception ex)
        {
            Close();
            Status = ex.Message;
            Notify?.Invoke(this, new NotifyEventArgs(ex.Message, MessageTypes.Error));
            return false;
        }

        Address = address;
        Status = $"Connected to {address}";
        IsConnected = true;
        return true;
    }

    public Task DisconnectAsync()
    {
        Close();
        Status = "Disconnected";
        IsConnected = false;
        return Task.CompletedTask;
    }

    public async Task SendAsync(CommunicationData data)
    {
        if (!IsConnected) throw new InvalidOperationException($"{GetType().Name} is not connected.");
        IsSending = true;
        try
        {
            foreach (var (text, wait) in data)
            {
                var line = Prepend + (Output?.Invoke(text) ?? text) + Append;
                await WriteAsync(line);
                Notify?.Invoke(this, new NotifyEventArgs(line, MessageTypes.Transmit));
                await Task.Delay(wait);
            }
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>
    /// Sends and returns the first text received before the sends' waits and ReplyTimeout have
    /// passed, or empty.
    /// </summary>
    public async Task<string> SendSyncAsync(CommunicationData data)
    {
        var waiter = reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendAsync(data);
        var done = await Task.WhenAny(waiter.Task, Task.Delay(ReplyTimeout));
        reply = null;
        return done == waiter.Task ? waiter.Task.Result : string.Empty;
    }

    protected abstract Task OpenAsync(CommunicatorAddress address);

    protected abstract Task WriteAsync(string text);

    protected abstract void Close();

    protected void OnReceived(string text)
    {
        reply?.TrySetResult(text);
        DataReceived?.Invoke(this, text);
        Notify?.Invoke(this, new NotifyEventArgs(text, MessageTypes.Receive));
    }

    /// <summary>
    /// The engine closed by the far side or a broken link disconnects and says why.
    /// </summary>
    protected void OnLost(string reason)
    {
        DisconnectAsync();
        Status = reason;
        Notify?.Invoke(this, new NotifyEventArgs(reason, MessageTypes.Connection));
    }
}
