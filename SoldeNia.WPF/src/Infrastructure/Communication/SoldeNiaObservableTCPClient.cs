/*
 * Wraps a SubCTCPClient in a bindable object: IP and Port are kept as notifying settings, and
 * prepend, append and output functions are forwarded to the inner client. The client's connection,
 * sending, data and notification events are re-raised with this object as sender. Connecting
 * through ConnectCmd parses IP, stores an EthernetAddress built with Port as Address, then asks
 * the client to connect to that stored address; the other connect, disconnect and send methods
 * hand straight through to the client.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using JetBrains.Annotations;
using System.Net;
using System.Reflection;
using System.Text.Json.Serialization;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication;

[PublicAPI]
[Obfuscation(Exclude = true)]
public class SoldeNiaObservableTCPClient : ObservableObject, ICommunicator, ICommunicator<CommunicatorAddress>, INotifier,
    IMiniCommunicator<CommunicatorAddress, CommunicationData, string>, ISenderReceiver<CommunicationData>
{
    /// <summary>
    /// Connection and sending flags are routed through the private setters, so a change reaches
    /// both PropertyChanged and the typed events.
    /// </summary>
    public SoldeNiaObservableTCPClient()
    {
        client = new SubCTCPClient();
        client.IsConnectedChanged += (s, e) => { IsConnected = e; };
        client.IsSendingChanged += (s, e) => { IsSending = e; };
        client.DataReceived += (s, e) => { DataReceived?.Invoke(this, e); };
        client.Notify += (s, e) => { Notify?.Invoke(this, e); };
    }

    private readonly SubCTCPClient client;
    private string append = string.Empty;
    private RelayCommand? connectCmd;
    private RelayCommand? disconnectCmd;
    private string prepend = string.Empty;

    #region Events
    public event EventHandler<string>? DataReceived;
    public event EventHandler<bool>? IsConnectedChanged;
    public event EventHandler<bool>? IsSendingChanged;
    public event EventHandler<NotifyEventArgs>? Notify;
    #endregion

    #region Properties
    public CommunicatorAddress? Address
    {
        get => client.Address;
        set
        {
            // An equal value by != raises no PropertyChanged; a new one is stored only in the
            // client, which the getter reads back.
            if (client.Address != value)
            {
                client.Address = value;
                RaisePropertyChanged(nameof(Address));
            }
        }
    }

    public string? Append
    {
        get => append;
        set
        {
            // The local copy only gates forwarding; no PropertyChanged is raised for Append, nor
            // for Prepend below.
            if (append != value)
            {
                append = value;
                client.Append = value;
            }
        }
    }

    [JsonIgnore]
    public RelayCommand ConnectCmd => connectCmd ??= new RelayCommand(async () =>
    {
        // A null or unparsable IP makes the command do nothing and report nothing; otherwise
        // Address is replaced first, so the parameterless ConnectAsync connects to it.
        if (IPAddress.TryParse(IP, out var ip))
        {
            Address = new EthernetAddress(ip, Port);
            await ConnectAsync();
        }
    }, () => !IsConnected, false);

    [JsonIgnore]
    public RelayCommand DisconnectCmd =>
        disconnectCmd ??= new RelayCommand(async () => await DisconnectAsync(), () => IsConnected, false);

    public string? IP
    {
        get;
        set => Set(ref field, value);
    }

    [JsonIgnore]
    public bool IsConnected
    {
        get;
        private set
        {
            // Repeated reports of the same state from the client are dropped; a change raises
            // PropertyChanged, then IsConnectedChanged.
            if (Set(ref field, value))
            {
                IsConnectedChanged?.Invoke(this, value);
            }
        }
    }

    [JsonIgnore]
    public bool IsSending
    {
        get;
        private set
        {
            if (Set(ref field, value))
            {
                IsSendingChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// The initializer puts the identity function only in the backing field; the client receives a
    /// function once this setter runs, and the setter forwards even an unchanged value with no
    /// notice.
    /// </summary>
    [JsonIgnore]
    public Func<string, string>? Output
    {
        get;
        set
        {
            field = value;
            client.Output = value;
        }
    } = s => s;

    public int Port
    {
        get;
        set => Set(ref field, value);
    }

    public string? Prepend
    {
        get => prepend;
        set
        {
            if (prepend != value)
            {
                prepend = value;
                client.Prepend = value;
            }
        }
    }

    [JsonIgnore]
    public string Status => client.Status;
    #endregion

    #region Methods
    public Task<bool>? ConnectAsync()
    {
        // Connects to whatever Address the client already holds.
        return client?.ConnectAsync();
    }

    public Task<bool>? ConnectAsync(CommunicatorAddress address)
    {
        // Hands the address to the client directly, bypassing this object's Address setter and its
        // notification.
        return client?.ConnectAsync(address);
    }

    public Task? DisconnectAsync()
    {
        return client?.DisconnectAsync();
    }

    public Task? SendAsync(CommunicationData data)
    {
        return client?.SendAsync(data);
    }

    public Task<string>? SendSyncAsync(CommunicationData data)
    {
        return client?.SendSyncAsync(data);
    }

    public override string ToString()
    {
        // An unset IP leaves an empty gap, and Port shows 0 until it is set.
        return $"TCP Client {IP} @ {Port}";
    }
    #endregion
}
