/*
 * Wraps a SubCUDPListener so that a broadcast receiver can sit behind the app's sender/receiver
 * and notifier interfaces and be saved as JSON settings. ConnectAsync creates a listener on Port,
 * subscribes to its datagram event and starts its receive loop. From then on, each datagram's text
 * is raised again as DataReceived and as a Receive notice. DisconnectAsync stops the listener and
 * unsubscribes; Dispose unsubscribes and closes it. The connect and disconnect commands check
 * IsConnected to decide which of them can run.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.WPF.Shared.Notifications;

using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SubCUDPBroadcastListener : GalaSoft.MvvmLight.ObservableObject, INotifier, ICommunicator, IDisposable
    {
        private SubCUDPListener udpListener;
        private RelayCommand? connectCmd;
        private RelayCommand? disconnectCmd;
        private bool isConnected;
        private int port;

        /// <summary>
        /// Deserialization goes through this constructor, so Address starts as the all-hosts
        /// broadcast address and is replaced only if the JSON holds one.
        /// </summary>
        [JsonConstructor]
        public SubCUDPBroadcastListener()
        {
            Address = new CommunicatorAddress
            {
                ["Address"] = "255.255.255.255"
            };
        }

        public event EventHandler<string>? DataReceived;

        public event EventHandler<bool>? IsConnectedChanged;

        public event EventHandler<bool>? IsSendingChanged;

        public event EventHandler<NotifyEventArgs>? Notify;

        public CommunicatorAddress Address { get; set; }

        public string? Append { get; set; }

        [JsonIgnore]
        public RelayCommand? ConnectCmd { get => connectCmd ?? (connectCmd = new RelayCommand(async () => { await ConnectAsync(); }, () => !IsConnected, false)); }

        [JsonIgnore]
        public RelayCommand? DisconnectCmd { get => disconnectCmd ?? (disconnectCmd = new RelayCommand(async () => { await DisconnectAsync(); }, () => IsConnected, false)); }

        [JsonIgnore]
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                // Set returns true only when the value actually changes, so PropertyChanged and
                // IsConnectedChanged fire only on a change.
                if (Set(nameof(IsConnected), ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsSending => false;
        public Func<string, string>? Output { get; set; }

        public int Port { get => port; set => Set(nameof(Port), ref port, value); }

        public string? Prepend { get; set; }

        public string Status { get; private set; }

        public async Task<bool> ConnectAsync()
        {
            // A zero or negative Port returns false without creating a listener.
            if (Port <= 0)
            {
                return false;
            }

            try
            {
                // The UdpClient constructor binds the port here. If another socket already holds
                // that port, the exception is caught, the call returns false and IsConnected stays
                // unchanged.
                udpListener = new SubCUDPListener(Port);
                udpListener.DataReceived += UdpListener_DataReceived!;
                udpListener.StartAsync();
                IsConnected = true;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The address is not used; the listener always binds Port on all local interfaces.
        /// </summary>
        public async Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            return await ConnectAsync();
        }

        public async Task DisconnectAsync()
        {
            if (udpListener == null)
            {
                return;
            }

            udpListener.Stop();
            udpListener.DataReceived -= UdpListener_DataReceived!;
            IsConnected = false;
        }

        public void Dispose()
        {
            if (udpListener == null)
            {
                return;
            }

            udpListener.DataReceived -= UdpListener_DataReceived!;
            udpListener.Dispose();
        }

        public Task SendAsync(CommunicationData data)
        {
            return Task.CompletedTask;
        }

        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            return string.Empty;
        }

        public override string ToString()
        {
            return $"UDP Broadcast @ {Port}";
        }

        /// <summary>
        /// This runs on the listener's thread-pool receive loop, not the UI thread, so WPF handlers
        /// must marshal to the UI thread before touching controls. The sender passed on is this
        /// source, so the relay names the source the data came from.
        /// </summary>
        private void UdpListener_DataReceived(object? sender, (System.Net.IPEndPoint, string) e)
        {
            DataReceived?.Invoke(this, e.Item2);
            Notify?.Invoke(this, new NotifyEventArgs(e.Item2, MessageTypes.Receive));
        }
    }
}
