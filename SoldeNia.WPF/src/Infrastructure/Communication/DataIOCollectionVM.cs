/*
 * Keeps the live list of sensor data sources, shows whether any of them delivered data recently,
 * and maps the sources to and from DTOs for the settings store. On load, ApplySettingsAsync turns
 * each saved DTO into a communicator and passes it through Add. Add puts it in Communicators on
 * the dispatcher, hooks its DataReceived event and registers it with the shared container, and the
 * load then starts its connection. Before saving, PrepareToSave rebuilds CommunicatorDtos from
 * Communicators. Each DataReceived event sets IsReceivingData and restarts a one-shot five-second
 * timer whose expiry clears the flag again.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Timers = System.Timers;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    [Obfuscation(Exclude =true)]
    public class DataIOCollectionVM : ObservableObject, ISetting, IId, IPrepareToSave
    {
        /// <summary>
        /// Saved form of the sources: UpdateDtosFromCommunicators fills it, and ApplySettingsAsync
        /// reads it from the clone.
        /// </summary>
        public ObservableCollection<CommunicatorDto> CommunicatorDtos { get; init; } = new ObservableCollection<CommunicatorDto>();

        /// <summary>
        /// Live sources, kept out of JSON because they are rebuilt from CommunicatorDtos.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<ISenderReceiver<CommunicationData>> Communicators { get; } = new ObservableCollection<ISenderReceiver<CommunicationData>>();

        /// <summary>
        /// Used by deserialization. It leaves dataService, dispatcher and the timer unset, so Add
        /// and Remove skip the dispatcher and container through their null checks, and DataReceived
        /// events are ignored.
        /// </summary>
        [JsonConstructor]
        public DataIOCollectionVM(int id)
        {
            Id = id;

            DataHeader = string.Empty;

            HintText = string.Empty;
        }

        /// <summary>
        /// Chosen by the MVVM Light container. The throws make both services required on this path,
        /// and the timer starts here, so the first five-second window begins at construction.
        /// </summary>
        [PreferredConstructor]
        public DataIOCollectionVM(IContainer<ISenderReceiver<CommunicationData>> outputService, int id, IDispatcher dispatcher) : this(id)
        {
            dataService = outputService ?? throw new ArgumentNullException(nameof(outputService));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            this.NotifyWhenCollectionChanges<ISenderReceiver<CommunicationData>>(nameof(Communicators));

            HintText = "Add a sensor data source.";

            InitializeTimer();
        }

        public event EventHandler? SettingsApplied;

        [JsonIgnore]
        public RelayCommand<ICommunicator> AddCmd => addCmd ??= new RelayCommand<ICommunicator>(Add, c => c?.IsConnected ?? false);

        public string DataHeader
        {
            get => dataHeader;
            set => Set(nameof(DataHeader), ref dataHeader, value);
        }

        public string HintText
        {
            get => hintText;
            set => Set(nameof(HintText), ref hintText, value);
        }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public bool IsReceivingData
        {
            get => isReceivingData;
            private set => Set(nameof(IsReceivingData), ref isReceivingData, value);
        }

        [JsonIgnore]
        public RelayCommand<ISenderReceiver<CommunicationData>> RemoveCmd => removeCmd ??= new RelayCommand<ISenderReceiver<CommunicationData>>(Remove);

        /// <summary>
        /// Checks neither null nor duplicates: adding the same source twice subscribes the handler
        /// twice and calls the container's Add again.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> communicator)
        {
            // Runs the collection change through the dispatcher, so its change notifications are
            // raised where that dispatcher runs.
            dispatcher?.Invoke(() => Communicators.Add(communicator));

            communicator.DataReceived += Communicator_DataReceived;
            dataService?.Add(communicator);
        }

        public virtual Task ApplySettingsAsync(object clone)
        {
            ArgumentNullException.ThrowIfNull(clone, nameof(clone));

            // The clone must be a DataIOCollectionVM; any other type throws InvalidCastException
            // here.
            var saved = (DataIOCollectionVM)clone;

            foreach (var item in saved.CommunicatorDtos)
            {

                var communicator = CommunicatorDtoFactory.FromDto(item);

                var fullName = communicator.GetType().FullName;

                // Sources whose runtime type name contains any of these three fragments are not
                // restored.
                if (fullName != null && (fullName.Contains("DataSync") || fullName.Contains("QR") || fullName.Contains("Rayfin")))
                {
                    continue;
                }

                Add(communicator);

                try
                {
                    // The connection is started without awaiting, so this method returns before
                    // any source is connected; the catch sees only exceptions thrown before
                    // ConnectAsync returns its task.
                    if (communicator is ICommunicator toConnect)
                    {
                        _ = toConnect.ConnectAsync();
                    }
                }
                catch { }
            }

            // Raised once, after every saved source has been handled; the returned task is already
            // complete.
            SettingsApplied?.Invoke(this, EventArgs.Empty);

            return Task.CompletedTask;
        }

        public void PrepareToSave()
        {
            UpdateDtosFromCommunicators();
        }

        public void Remove(ISenderReceiver<CommunicationData> communicator)
        {
            if (communicator == null)
            {
                throw new ArgumentNullException(nameof(communicator));
            }

            // Disconnection is started but not awaited, so the source leaves the list while it may
            // still be closing.
            if (communicator is ICommunicator c)
            {
                _ = c.DisconnectAsync();
            }

            dispatcher?.Invoke(() => Communicators.Remove(communicator));

            // Unsubscribing stops this source from keeping IsReceivingData true.
            communicator.DataReceived -= Communicator_DataReceived;
            dataService?.Remove(communicator);
        }

        public void RestartTimer()
        {
            // A disposed or missing timer is replaced by a fresh one, which starts a new
            // five-second window; any other failure is logged and the timer is left as it was.
            try
            {
                if (dataReceivedTimer != null)
                {
                    dataReceivedTimer.Restart();
                }
            }
            catch (ObjectDisposedException)
            {
                InitializeTimer();
            }
            catch (NullReferenceException)
            {
                InitializeTimer();
            }
            catch (Exception ex)
            {
                EventLogService.WriteEntry(nameof(DataIOCollectionVM), $"{ex}", EventLogEntryType.Error, 1);
            }
        }

        public void UpdateDtosFromCommunicators()
        {
            // Rebuilds from scratch, so sources removed since the last save drop out of the
            // settings.
            CommunicatorDtos.Clear();

            foreach (var item in Communicators)
            {
                var dto = new CommunicatorDto();

                try
                {
                    dto = CommunicatorDtoFactory.ToDto(item);
                }
                catch (Exception)
                {
                    // A source that ToDto cannot convert is left out of the saved list, and the
                    // save goes on.
                    continue;
                }

                CommunicatorDtos.Add(dto);
            }
        }

        private void InitializeTimer()
        {
            // 5 s gives 5000 ms; AutoReset false makes the timer fire once per start, so the flag
            // clears only after a full interval with no restart.
            dataReceivedTimer = null;
            dataReceivedTimer = new Timers.Timer(TimeSpan.FromSeconds(5d).TotalMilliseconds)
            {
                AutoReset = false
            };

            // System.Timers raises Elapsed on a thread-pool thread, so IsReceivingData can change
            // off the UI thread.
            dataReceivedTimer.Elapsed += (_, __) => IsReceivingData = false;
            dataReceivedTimer.Start();
        }

        private void Communicator_DataReceived(object? sender, string e)
        {
            // Only the instance built by the JSON constructor has no timer, so that instance
            // ignores incoming data.
            if (dataReceivedTimer == null)
            {
                return;
            }

            // With data at 0 s and again at 3 s, the restart at 3 s keeps the flag true until
            // about 8 s.
            IsReceivingData = true;

            RestartTimer();
        }

        private readonly IContainer<ISenderReceiver<CommunicationData>> dataService;
        private readonly IDispatcher dispatcher;
        private Timers.Timer? dataReceivedTimer;
        private RelayCommand<ICommunicator>? addCmd;
        private string dataHeader;
        private string hintText;
        private bool isReceivingData;
        private RelayCommand<ISenderReceiver<CommunicationData>>? removeCmd;
    }
}
