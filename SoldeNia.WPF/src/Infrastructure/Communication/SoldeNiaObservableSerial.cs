/*
 * Wraps a SoldeNiaSerial in a bindable object: settings such as timeouts, line handling, DTR/RTS,
 * prepend and append are kept in change-notifying properties, and each change is pushed to the
 * inner serial. The inner serial's connection, sending, data and notification events are re-raised
 * with this object as sender. Connecting by command builds a SerialAddress from Port and BaudRate
 * at that moment, so both must be set before ConnectCmd or the parameterless ConnectAsync runs.
 * Commands and live state carry JsonIgnore, so serializing this object keeps only the settings. A
 * small converter also turns text into a Regex and back.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using JetBrains.Annotations;
using System.IO.Ports;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class StringToRegex: IConvert
{
    public string Format => string.Empty;
    /// <summary>
    /// Any object is reduced to its ToString text first, so a Regex or a plain string both end up
    /// in the string overload.
    /// </summary>
    public bool TryConvert(object data, out object? value) => TryConvert(data.ToString()!, out value);

    // Text that is no valid pattern gives false and no value.
    public bool TryConvert(string data, out object? value)
    {
        try
        {
            // For example "a+" yields a Regex and true, while "[" makes the constructor throw and
            // the method answers false.
            value = new Regex(data);
            return true;
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Never fails; a Regex's ToString is the pattern it was built from, so TryConvert followed by
    /// TryConvertBack gives back the same text.
    /// </summary>
    public bool TryConvertBack(object data, out object? value)
    {
        value = data.ToString();
        return true;
    }
}

/// <summary>
/// Keeps its own copy of most settings so their getters can notify without reading the inner
/// serial. Status, Output and SleepAfterSend are instead read and written straight through and
/// raise no change notice from this class.
/// </summary>
[PublicAPI]
[Obfuscation(Exclude = true)]
public class SoldeNiaObservableSerial : ObservableObject, ICommunicator, ICommunicator<CommunicatorAddress>, INotifier,
    IMiniCommunicator<CommunicatorAddress, CommunicationData, string>, ISenderReceiver<CommunicationData>
{
    /// <summary>
    /// SimpleIoc builds the object through this constructor, which supplies a fresh DataAppender to
    /// the inner serial.
    /// </summary>
    [PreferredConstructor]
    public SoldeNiaObservableSerial() : this(new DataAppender())
    {
       
    }

    public SoldeNiaObservableSerial(DataAppender appender)
    {
        serial = new SoldeNiaSerial(appender);
        // Seeding through the public setters copies the inner serial's starting values into the
        // backing fields; where a value differs from the field default, Set reports a change and
        // the setter writes that same value back to serial.
        MasterTimeout = serial.MasterTimeout;
        DataTimeout = serial.DataTimeout;
        WaitForNewLine = serial.WaitForNewLine;
        Terminator = serial.Terminator;
        Append = serial.Append;
       
        // Each handler swaps the inner sender for this object; connection and sending flags go
        // through the private setters so listeners get PropertyChanged as well as the typed
        // events.
        serial.DataReceived += (s, e) => { DataReceived?.Invoke(this, e); };
        serial.IsConnectedChanged += (s, e) => { IsConnected = e; };
        serial.IsSendingChanged += (s, e) => { IsSending = e; };
        serial.Notify += (s, e) => { Notify?.Invoke(this, e); };
    }

    private readonly SoldeNiaSerial serial;
    private string prepend = string.Empty;
    private string append = string.Empty;
    /// <summary>
    /// Used only when ConnectAsync builds a SerialAddress; changing it is not forwarded to the
    /// inner serial.
    /// </summary>
    private int baudRate = 9600;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<bool>? IsConnectedChanged;
    public event EventHandler<bool>? IsSendingChanged;
    public event EventHandler<NotifyEventArgs>? Notify;

    public SerialAddress? Address
    {
        get => address;
        set
        {
            // Only a real change is forwarded to serial, and BaudRate listeners are asked to
            // re-read alongside Address.
            if (Set(ref address, value))
            {
                serial.Address = value;
                RaisePropertyChanged(nameof(BaudRate));
            }
        }
    }

    CommunicatorAddress? IMiniCommunicator<CommunicatorAddress, CommunicationData, string>.Address
    {
        get => Address;
        // An address that is not a SerialAddress becomes null through the as cast, so assigning
        // one clears Address here and in the inner serial.
        set => Address = value as SerialAddress;
    }

    public string Append
    {
        get => append;
        set
        {
            if (Set(ref append, value))
            {
                serial.Append = append;
            }
        }
    }

    public int BaudRate
    {
        get => baudRate;
        set => Set(ref baudRate, value);
    }

    /// <summary>
    /// Created on first read and reused. CanExecute allows it only while disconnected and with a
    /// non-empty Port, which is what the Port! in ConnectAsync leans on; the Task&lt;bool&gt;
    /// result is awaited and then dropped.
    /// </summary>
    [JsonIgnore]
    public RelayCommand ConnectCmd =>
        connectCmd ??= new RelayCommand(async () => await ConnectAsync(),
            () => !IsConnected && !string.IsNullOrEmpty(Port), false);

    public TimeSpan DataTimeout
    {
        get => dataTimeout;
        set
        {
            if (Set(ref dataTimeout, value))
            {
                serial.DataTimeout = value;
            }
        }
    }

    [JsonIgnore]
    public RelayCommand DisconnectCmd =>
        disconnectCmd ??= new RelayCommand(async () => await DisconnectAsync(), () => IsConnected, false);

    public bool DTREnable
    {
        get => dtrEnable;
        set
        {
            if (Set(ref dtrEnable, value))
            {
                serial.DTREnable = value;
            }
        }
    }

    [JsonIgnore]
    public bool IsConnected
    {
        get => isConnected;
        private set
        {
            // Set returns true only when the value differs, so repeated reports of the same state
            // from serial raise neither PropertyChanged nor IsConnectedChanged; on a change
            // PropertyChanged comes first.
            if (Set(ref isConnected, value))
            {
                IsConnectedChanged?.Invoke(this, value);
            }
        }
    }

    [JsonIgnore]
    public bool IsSending
    {
        get => isSending;
        private set
        {
            if (Set(ref isSending, value))
            {
                IsSendingChanged?.Invoke(this, value);
            }
        }
    }

    public TimeSpan MasterTimeout
    {
        get => masterTimeout;
        set
        {
            if (Set(ref masterTimeout, value))
            {
                serial.MasterTimeout = value;
            }
        }
    }

    /// <summary>
    /// Passed straight to the inner serial, as is SleepAfterSend below; neither stores a local copy
    /// nor raises a change notice.
    /// </summary>
    [JsonIgnore]
    public Func<string, string>? Output
    {
        get => serial.Output;
        set => serial.Output = value;
    }

    public string? Port
    {
        get => port;
        set => Set(ref port, value);
    }

    public string Prepend
    {
        // The getter reads the inner serial, while the setter compares against the local field
        // before forwarding.
        get => serial.Prepend;
        set
        {
            if (Set(ref prepend, value))
            {
                serial.Prepend = prepend;
            }
        }
    }

    public bool RTSEnable
    {
        get => rtsEnable;
        set
        {
            if (Set(ref rtsEnable, value))
            {
                serial.RTSEnable = value;
            }
        }
    }

    public TimeSpan SleepAfterSend
    {
        get => serial.SleepAfterSend;
        set => serial.SleepAfterSend = value;
    }

    /// <summary>
    /// Read from the inner serial on each access; this class raises no PropertyChanged for it.
    /// </summary>
    public string Status => serial.Status;

    public string Terminator
    {
        get => terminator;
        set
        {
            if (Set(ref terminator, value))
            {
                serial.Terminator = value;
            }
        }
    }

    public bool WaitForNewLine
    {
        get => waitForNewLine;
        set
        {
            if (Set(ref waitForNewLine, value))
            {
                serial.WaitForNewLine = value;
            }
        }
    }

    public Task<bool> ConnectAsync()
    {
        // Builds the address from the current Port and BaudRate, so Port must be non-null here.
        return serial.ConnectAsync(new SerialAddress(Port!, BaudRate));
    }

    public Task<bool> ConnectAsync(CommunicatorAddress address)
    {
        
        // Uses the given address as is; Port, BaudRate and Address on this object stay unchanged.
        return serial.ConnectAsync(address);
    }

    public Task DisconnectAsync()
    {
        return serial.DisconnectAsync();
    }

    /// <summary>
    /// Overridable; the base version hands data to the inner serial unchanged.
    /// </summary>
    public virtual Task SendAsync(CommunicationData data)
    {
        return serial.SendAsync(data);
    }

    public Task<string> SendSyncAsync(CommunicationData data)
    {
        return serial.SendSyncAsync(data);
    }

    public override string ToString()
    {
        // For example Port "COM3" and BaudRate 9600 give "Serial COM3 @ 9600"; a null Port leaves
        // an empty gap before the @.
        return $"Serial {Port} @ {BaudRate}";
    }

    /// <summary>
    /// dataTimeout, masterTimeout, terminator and waitForNewLine are seeded from the inner serial
    /// by the constructor; port, dtrEnable, rtsEnable and the state flags start at their type
    /// defaults until set.
    /// </summary>
    private SerialAddress? address;
    private RelayCommand? connectCmd;
    private TimeSpan dataTimeout;
    private RelayCommand? disconnectCmd;
    private bool dtrEnable;
    private bool isConnected;
    private bool isSending;
    private TimeSpan masterTimeout;
    private string port;
    private bool rtsEnable;
    private string terminator;
    private bool waitForNewLine;
}
