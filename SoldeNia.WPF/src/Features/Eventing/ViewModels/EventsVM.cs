/*
 * Runs the events panel: it shows the event definitions as a tree of categories and events, keeps
 * a filtered, time-sorted list of logged events, and handles a radial menu for labelling new logs.
 * A right click logs a placeholder record at the current time and stores it in lastEvent. A later
 * blade or event click in the radial menu rewrites that record's category, name, severity and
 * data, saves it through EventsService and filters again. The editing commands reuse lastEvent for
 * a row the user selected, with editingLoggedEvent marking an edit in progress. Changes from the
 * service, and playback clock ticks, come in as events and are passed to the UI thread through the
 * dispatcher. Only Id, IsCaptureWithEvent and ShowEventsBar are written to JSON, because every
 * other public property is marked JsonIgnore.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Features.Eventing;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.Views;
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Graphics;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Toasts;
using SoldeNia.WPF.Shared.Unsorted;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.ViewModels;

[Obfuscation(Exclude = true)]
public class EventsVM : ObservableObject, IDisposable, IAsyncDisposable, ISetting, IId
{
    /// <summary>
    /// Cancelled as the first step of disposal. Its token is passed to SetEditingEventNames, and
    /// the playback clock handler checks it, so work that arrives late stops once the view model is
    /// torn down.
    /// </summary>
    private readonly CancellationTokenSource disposeCts = new();
    private readonly IAppStateService appStateService;
    private readonly IUiDispatcher dispatcher;
    private readonly IEventCaptureNotifier eventCaptureNotifier;
    private readonly IEventSelectionService eventSelectionService;
    private readonly IInputDialog inputDialog;
    private readonly IVideoPlaybackClock? playbackClock;
    private readonly IPlaybackEventHighlighter playbackEventHighlighter;
    private readonly ITimeSourceService timeSource;
    private readonly IToasterService toaster;
    /// <summary>
    /// Holds 0 until the first Dispose or DisposeAsync call swaps in 1 with Interlocked.Exchange,
    /// so the cleanup runs once even if both methods are called or calls overlap.
    /// </summary>
    private int disposeState;
    /// <summary>
    /// Data captured when RightClickCmd logs an event. EventClickedCmd joins its keys against the
    /// chosen definition's field names to build the record's Data text.
    /// </summary>
    private Dictionary<string, string> eventData = new();
    /// <summary>
    /// Set by EditingLoggedCategoryCmd or EditingLoggedEventCmd and cleared by
    /// EditedLoggedEventCmd, so a save only happens after an edit was started on a selected row.
    /// </summary>
    private bool editingLoggedEvent;
    /// <summary>
    /// The record that the radial and edit commands change. RightClickCmd sets it to the newly
    /// logged record, and the editing commands set it to SelectedLog. Blade and event clicks do
    /// nothing while it is null.
    /// </summary>
    private EventRecord? lastEvent;

    [JsonIgnore]
    public ObservableCollection<string> DataFields { get; } = new();

    [JsonIgnore]
    public ObservableCollection<string> EditingEventNames { get; } = new();

    [JsonIgnore]
    public ObservableCollection<ApertureTreeViewItem> EventFilterItems { get; private set; } = new();

    /// <summary>
    /// Two-level tree rebuilt by SetEventItemsAsync: each top-level item is a category, and its
    /// children are event definitions that carry severity and fields. Both levels have check boxes,
    /// which feed the filter.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<ApertureTreeViewItem> EventItems { get; private set; } = new();

    /// <summary>
    /// Kept in step with EventsService.LoggedEvents by ApplyFilters. It is updated in place and
    /// sorted by Timestamp, so bindings keep the same collection instance.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<EventRecord> FilteredEvents { get; private set; } = new();

    [JsonIgnore]
    public Dictionary<string, PathGeometry> Icons { get; private set; } = new();

    [JsonIgnore]
    public ObservableCollection<string> SelectedDataFields { get; } = new();

    /// <summary>
    /// Filled by the constructor with values 0 to 3. The values of checked items are passed to the
    /// filter as the allowed severities.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<SeverityFilterItem> SeverityFilterItems { get; private set; } = new();

    /// <summary>
    /// Used for JSON deserialization. It sets no service fields and no EventsService, so commands
    /// and handlers that use them can't run on such an instance; ApplySettingsAsync reads just
    /// IsCaptureWithEvent and ShowEventsBar from it.
    /// </summary>
    [JsonConstructor]
    public EventsVM()
    {
    }

    /// <summary>
    /// Constructor used when the container resolves this type. The playback clock is optional;
    /// without it, playback highlighting is skipped.
    /// </summary>
    [PreferredConstructor]
    public EventsVM(IUiDispatcher dispatcher,
                    ITimeSourceService timeSource,
                    IToasterService toaster,
                    IInputDialog inputDialog,
                    IconProvider iconProvider,
                    IEventSelectionService eventSelectionService,
                    IAppStateService appStateService,
                    EventsService eventsService,
                    IPlaybackEventHighlighter playbackEventHighlighter,
                    IEventCaptureNotifier eventCaptureNotifier,
                    IVideoPlaybackClock? playbackClock = null)
    {
        this.dispatcher = dispatcher;
        this.timeSource = timeSource;
        this.toaster = toaster;
        this.inputDialog = inputDialog;
        this.eventSelectionService = eventSelectionService;
        this.appStateService = appStateService;
        this.playbackClock = playbackClock;
        this.playbackEventHighlighter = playbackEventHighlighter;
        this.eventCaptureNotifier = eventCaptureNotifier;

        // The clock is subscribed only when one is supplied. DisposeManagedResources unsubscribes
        // under the same null check.
        if (this.playbackClock != null)
        {
            this.playbackClock.CurrentRecordedTimeChanged += this.PlaybackClock_CurrentRecordedTimeChanged;
        }

        this.EventsService = eventsService;
        this.EventsService.EventsUpdated += this.EventsService_EventsUpdated;
        this.EventsService.LoggedEventsChanged += this.EventsService_LoggedEventsChanged;
        // Not awaited: the tree is built from the current categories and applied through the
        // dispatcher, so EventItems may still be empty when the constructor returns.
        _ = this.SetEventItemsAsync(this.EventsService.Categories);

        // DataFields
        this.DataFields.AddRange(this.EventsService.GetDataFields());
        // Later field changes resync DataFields on the UI thread.
        this.EventsService.FieldsUpdated += this.EventsService_FieldsUpdated;

        // Runs before SeverityFilterItems is filled, so this first pass gets an empty list of
        // checked severities.
        this.ApplyFilters();

        // Set icon
        this.Icons = iconProvider.GetAllPathGeometry();
        // Each item pairs a numeric severity with its label, and the number is what reaches the
        // filter. For example, checking "High" adds 3 to the allowed severities.
        this.SeverityFilterItems.Add(new(0, "N/A"));
        this.SeverityFilterItems.Add(new(1, "Low"));
        this.SeverityFilterItems.Add(new(2, "Medium"));
        this.SeverityFilterItems.Add(new(3, "High"));

        // Defaults the new-category icon to the "Announcement" key. If no icon has that key,
        // FirstOrDefault returns a default pair with a null Key, and AddCategoryCmd passes that
        // null on.
        this.SelectedIcon = this.Icons.FirstOrDefault(i => i.Key == "Announcement");

        // Listens to its own property changes so that a new SelectedLog refreshes
        // EditingEventNames.
        this.PropertyChanged += this.EventsVM_PropertyChanged;
    }

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand AddCategoryCmd => this.addCategoryCmd ??= new RelayCommand(() =>
                                                                                   {
                                                                                       // Any exception from CreateEventCategory is
                                                                                       // swallowed, so the name box and the adding flag are
                                                                                       // reset whether or not the category was created.
                                                                                       try
                                                                                       {
                                                                                           this.EventsService.CreateEventCategory(this.NewCategoryName, this.SelectedIcon.Key);
                                                                                       }
                                                                                       catch
                                                                                       {
                                                                                           //ignored
                                                                                       }

                                                                                       this.NewCategoryName = string.Empty;
                                                                                       this.AddingCategory = false;
                                                                                   });

    private RelayCommand? addCategoryCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand AddEventCmd => this.addEventCmd ??= new RelayCommand(() =>
                                                                              {
                                                                                  // A target category must first be picked through
                                                                                  // AddingEventToCategoryCmd; otherwise the command
                                                                                  // does nothing and keeps the typed name.
                                                                                  if (this.AddingEventCategory == null)
                                                                                  {
                                                                                      return;
                                                                                  }

                                                                                  try
                                                                                  {
                                                                                      // The new definition gets the typed name, the target
                                                                                      // category's Value, the chosen numeric severity and
                                                                                      // the data fields currently selected. Exceptions are
                                                                                      // swallowed, and the form is reset in either case.
                                                                                      this.EventsService.CreateEvent(this.NewEventName, this.AddingEventCategory.Value, this.SelectedSeverity, this.SelectedDataFields);
                                                                                  }
                                                                                  catch
                                                                                  {
                                                                                      //ignored
                                                                                  }

                                                                                  // Clearing the target makes later AddEventCmd calls
                                                                                  // do nothing until a category is chosen again.
                                                                                  this.AddingEventCategory = null;
                                                                                  this.NewEventName = string.Empty;
                                                                                  this.SelectedDataFields.Clear();
                                                                              });

    private RelayCommand? addEventCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool AddingCategory
    {
        get => this.addingCategory;
        set => this.SetProperty(ref this.addingCategory, value);
    }

    private bool addingCategory;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand AddingCategoryCmd => this.addingCategoryCmd ??= new RelayCommand(() =>
                                                                                         {
                                                                                             this.NewCategoryName = string.Empty;
                                                                                             // Each toggle also clears the typed name, so
                                                                                             // reopening the form starts empty.
                                                                                             this.AddingCategory = !this.AddingCategory;
                                                                                         });

    private RelayCommand? addingCategoryCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool AddingEvent
    {
        get => this.addingEvent;
        set => this.SetProperty(ref this.addingEvent, value);
    }

    private bool addingEvent;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public ApertureTreeViewItem? AddingEventCategory
    {
        get => this.addingEventCategory;
        set => this.SetProperty(ref this.addingEventCategory, value);
    }

    private ApertureTreeViewItem? addingEventCategory;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<ApertureTreeViewItem> AddingEventToCategoryCmd => this.addingEventToCategoryCmd ??= new RelayCommand<ApertureTreeViewItem>(i =>
                                                                                                                                                   {
                                                                                                                                                       // Records which category AddEventCmd will add to,
                                                                                                                                                       // and clears any name left over from an earlier
                                                                                                                                                       // entry.
                                                                                                                                                       this.AddingEventCategory = i;
                                                                                                                                                       this.NewEventName = string.Empty;
                                                                                                                                                   });

    private RelayCommand<ApertureTreeViewItem>? addingEventToCategoryCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool AreEventsEmpty
    {
        get => this.areEventsEmpty;
        private set => this.SetProperty(ref this.areEventsEmpty, value);
    }

    /// <summary>
    /// Starts true and is recomputed on each ApplyFilters call from the total number of logged
    /// events.
    /// </summary>
    private bool areEventsEmpty = true;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<RoutedEventArgs> BladeClickedCmd => this.bladeClickedCmd ??= new RelayCommand<RoutedEventArgs>(async args =>
                                                                                                                        {
                                                                                                                            // The blade's category name arrives as the event's
                                                                                                                            // OriginalSource string. Null args, a source that
                                                                                                                            // isn't a string, or an empty name end the command.
                                                                                                                            if (args?.OriginalSource is not string bladeName || string.IsNullOrEmpty(bladeName))
                                                                                                                            {
                                                                                                                                return;
                                                                                                                            }

                                                                                                                            var bladeEvent = this.EventItems.FirstOrDefault(e => e.Value.Equals(bladeName));

                                                                                                                            // The radial closes only for a category with no
                                                                                                                            // child events. A category with children leaves the
                                                                                                                            // radial open.
                                                                                                                            if (bladeEvent != null && !bladeEvent.Children.Any())
                                                                                                                            {
                                                                                                                                this.ShowEventsRadial = false;
                                                                                                                            }

                                                                                                                            // Without a pending record there is nothing to
                                                                                                                            // recategorise, although the radial may already be
                                                                                                                            // closed.
                                                                                                                            if (this.lastEvent == null)
                                                                                                                            {
                                                                                                                                return;
                                                                                                                            }

                                                                                                                            // Drops the first row of the filtered list before
                                                                                                                            // the update. ApplyFilters at the end resyncs the
                                                                                                                            // list with the filtered logged events.
                                                                                                                            if (this.FilteredEvents.Any())
                                                                                                                            {
                                                                                                                                this.FilteredEvents.RemoveAt(0);
                                                                                                                            }

                                                                                                                            // Only the category is replaced here; name, severity
                                                                                                                            // and data stay as they were when the record was
                                                                                                                            // logged or last edited.
                                                                                                                            this.lastEvent.Category = bladeName;
                                                                                                                            await this.EventsService.UpdateLoggedEventAsync(this.lastEvent);

                                                                                                                            this.ApplyFilters();
                                                                                                                        });

    private RelayCommand<RoutedEventArgs>? bladeClickedCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<EventRecord> DeleteEventCmd => this.deleteEventCmd ??= new RelayCommand<EventRecord>(async e =>
                                                                                                              {
                                                                                                                  // Nothing runs after the await, so resuming off the
                                                                                                                  // UI thread has no effect here. Any list refresh
                                                                                                                  // comes from the service's LoggedEventsChanged
                                                                                                                  // event.
                                                                                                                  await this.EventsService.DeleteLoggedEventAsync(e).ConfigureAwait(false);
                                                                                                              });

    private RelayCommand<EventRecord>? deleteEventCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<ApertureTreeViewItem?> DeleteTreeViewItemCmd => this.deleteTreeViewItemCmd ??= new RelayCommand<ApertureTreeViewItem?>(i =>
                                                                                                                                              {
                                                                                                                                                  // Items with a null Value, and categories that still
                                                                                                                                                  // hold events, are ignored, so a category can be
                                                                                                                                                  // deleted only once it is empty.
                                                                                                                                                  if (i?.Value == null || i.Children.Any())
                                                                                                                                                  {
                                                                                                                                                      return;
                                                                                                                                                  }

                                                                                                                                                  // An item found under a category is an event
                                                                                                                                                  // definition and is deleted together with its
                                                                                                                                                  // parent's name. A top-level item falls through to
                                                                                                                                                  // DeleteCategory. First cannot throw here because
                                                                                                                                                  // Any has just matched.
                                                                                                                                                  if (this.EventItems.Any(e => e.Children.Contains(i)))
                                                                                                                                                  {
                                                                                                                                                      var parent = this.EventItems.First(e => e.Children.Contains(i));
                                                                                                                                                      this.EventsService.DeleteEvent(i.Value, parent?.Value);

                                                                                                                                                      return;
                                                                                                                                                  }

                                                                                                                                                  this.EventsService.DeleteCategory(i.Value);
                                                                                                                                              });

    private RelayCommand<ApertureTreeViewItem?>? deleteTreeViewItemCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand EditedLoggedEventCmd => this.editedLoggedEventCmd ??= new RelayCommand(async () =>
                                                                                                {
                                                                                                    // Requires a prior EditingLoggedCategoryCmd or
                                                                                                    // EditingLoggedEventCmd; otherwise nothing is saved.
                                                                                                    if (!this.editingLoggedEvent || this.lastEvent == null)
                                                                                                    {
                                                                                                        return;
                                                                                                    }

                                                                                                    // The flag is cleared before the save, so invoking
                                                                                                    // the command again does not save the same record
                                                                                                    // twice.
                                                                                                    this.editingLoggedEvent = false;
                                                                                                    // Severity is looked up again from the definition
                                                                                                    // whose name equals the record's EventName, so an
                                                                                                    // edited name brings its definition's severity. For
                                                                                                    // example, a definition severity of 2 is stored as
                                                                                                    // (Severity)2, and an unknown name gives 0.
                                                                                                    this.lastEvent.Severity = (Severity)this.GetSeverity(this.lastEvent);
                                                                                                    await this.EventsService.UpdateLoggedEventAsync(this.lastEvent).ConfigureAwait(false);
                                                                                                });

    private RelayCommand? editedLoggedEventCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand EditingLoggedCategoryCmd => this.editingLoggedCategoryCmd ??= new RelayCommand(() =>
                                                                                                       {
                                                                                                           // Editing the category needs a selected row; the
                                                                                                           // record being edited is that row.
                                                                                                           if (this.SelectedLog == null)
                                                                                                           {
                                                                                                               return;
                                                                                                           }

                                                                                                           this.editingLoggedEvent = true;
                                                                                                           this.lastEvent = this.SelectedLog;
                                                                                                           // Fills EditingEventNames with the events of the
                                                                                                           // selected row's category, so the editor can offer
                                                                                                           // the names valid for it.
                                                                                                           this.SetEditingEventNames(this.disposeCts.Token);
                                                                                                       });

    private RelayCommand? editingLoggedCategoryCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand EditingLoggedEventCmd => this.editingLoggedEventCmd ??= new RelayCommand(() =>
                                                                                                 {
                                                                                                     // Same as the category editor but without refreshing
                                                                                                     // EditingEventNames. EditedLoggedEventCmd later
                                                                                                     // saves the change.
                                                                                                     if (this.SelectedLog == null)
                                                                                                     {
                                                                                                         return;
                                                                                                     }

                                                                                                     this.editingLoggedEvent = true;
                                                                                                     this.lastEvent = this.SelectedLog;
                                                                                                 });

    private RelayCommand? editingLoggedEventCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<RoutedEventArgs> EventClickedCmd => this.eventClickedCmd ??= new RelayCommand<RoutedEventArgs>(async e =>
                                                                                                                        {
                                                                                                                            // Any event click closes the radial first, even when
                                                                                                                            // no record is pending.
                                                                                                                            this.ShowEventsRadial = false;
                                                                                                                            // OriginalSource carries a pair: Item1 is the event
                                                                                                                            // name and Item2 its category name. Any other source
                                                                                                                            // leaves evt null, so the record gets an empty name
                                                                                                                            // and no category or severity change.
                                                                                                                            var evt = e?.OriginalSource as Tuple<string, string>;

                                                                                                                            var description = evt?.Item1 ?? string.Empty;

                                                                                                                            // Event names starting with "+" ask the user for
                                                                                                                            // free text. A cancelled dialog returns null, and
                                                                                                                            // the "+" name itself is kept as the description.
                                                                                                                            if (evt?.Item1.StartsWith("+", StringComparison.InvariantCultureIgnoreCase) ?? false)
                                                                                                                            {
                                                                                                                                var enteredDescription = this.inputDialog.ShowDialog("SoldeNia Imaging", "Enter Event Description");

                                                                                                                                if (enteredDescription != null)
                                                                                                                                {
                                                                                                                                    description = enteredDescription;
                                                                                                                                }
                                                                                                                            }

                                                                                                                            // The dialog above runs before this check, so
                                                                                                                            // without a pending record the entered text is
                                                                                                                            // discarded.
                                                                                                                            if (this.lastEvent == null)
                                                                                                                            {
                                                                                                                                return;
                                                                                                                            }

                                                                                                                            if (this.FilteredEvents.Any())
                                                                                                                            {
                                                                                                                                this.FilteredEvents.RemoveAt(0);
                                                                                                                            }

                                                                                                                            if (evt != null)
                                                                                                                            {
                                                                                                                                this.lastEvent.Category = evt.Item2;
                                                                                                                                // Severity comes from the matching child under the
                                                                                                                                // matching category. Any missing link in the
                                                                                                                                // null-conditional chain gives 0.
                                                                                                                                var severity = this.EventItems.FirstOrDefault(e => e.Value == evt.Item2)?.Children?.FirstOrDefault(e => e.Value == evt.Item1)?.Severity ?? 0;
                                                                                                                                this.lastEvent.Severity = (Severity)severity;
                                                                                                                            }


                                                                                                                            // The definition's severity and fields are looked up by its name, not by the typed "+" text.
                                                                                                                            var fields = this.EventsService.GetAllEvents().FirstOrDefault(a => a.Name == evt?.Item1)?.Fields ?? [];

                                                                                                                            // This is a left outer join of the definition's
                                                                                                                            // fields to the captured data: each field yields
                                                                                                                            // "field,value", and a field with no entry pairs
                                                                                                                            // with a default pair whose Value is null, giving
                                                                                                                            // "field,". For example, fields [Depth, Clock] with
                                                                                                                            // data {Depth: 12} give "Depth,12" and "Clock,".
                                                                                                                            var data = fields.GroupJoin(this.eventData, dataField => dataField, datum => datum.Key, (dataField, fd) => new
                                                                                                                                                                                                                                       {
                                                                                                                                                                                                                                           dataField,
                                                                                                                                                                                                                                           fd
                                                                                                                                                                                                                                       })
                                                                                                                                             .SelectMany(a => a.fd.DefaultIfEmpty(),
                                                                                                                                                         (a, datum) => $"{a.dataField},{datum.Value}");

                                                                                                                            // Joining those pairs gives one flat list, such as
                                                                                                                            // "Depth,12,Clock,", where names and values simply
                                                                                                                            // alternate.
                                                                                                                            var dataText = string.Join(",", data);

                                                                                                                            this.lastEvent.EventName = description;
                                                                                                                            this.lastEvent.Data = dataText;
                                                                                                                            // The record is saved with its final name and data,
                                                                                                                            // and then the filtered list is refreshed so the row
                                                                                                                            // shows the new values.
                                                                                                                            await this.EventsService.UpdateLoggedEventAsync(this.lastEvent);

                                                                                                                            this.ApplyFilters();
                                                                                                                        });

    private RelayCommand<RoutedEventArgs>? eventClickedCmd;

    [JsonIgnore]
    public EventsService EventsService { get; }

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<ApertureTreeViewItem> FilterCheckedCmd => this.filterCheckedCmd ??= new RelayCommand<ApertureTreeViewItem>(i =>
                                                                                                                                  {
                                                                                                                                      // Copies the clicked item's check state to all of
                                                                                                                                      // its children, so checking a category checks its
                                                                                                                                      // events. An event item has no children, so only the
                                                                                                                                      // filter refresh happens.
                                                                                                                                      IEnumerable<ApertureTreeViewItem>? children = i?.Children;
                                                                                                                                      foreach (ApertureTreeViewItem child in (children ?? Enumerable.Empty<ApertureTreeViewItem>()))
                                                                                                                                      {
                                                                                                                                          child.IsChecked = i?.IsChecked ?? false;
                                                                                                                                      }

                                                                                                                                      this.ApplyFilters();
                                                                                                                                  });

    private RelayCommand<ApertureTreeViewItem>? filterCheckedCmd;

    /// <summary>
    /// Severity checkboxes change IsChecked themselves; this command only runs the filter again
    /// over the new selection.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand FilterSeverityCheckedCmd => this.filterSeverityCheckedCmd ??= new RelayCommand(this.ApplyFilters);

    private RelayCommand? filterSeverityCheckedCmd;

    /// <summary>
    /// Key used by the settings store for this instance. Along with IsCaptureWithEvent and
    /// ShowEventsBar, it is one of the three properties that are serialized.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; }

    public bool IsCaptureWithEvent
    {
        get => this.isCaptureWithEvent;
        set => this.SetProperty(ref this.isCaptureWithEvent, value);
    }

    /// <summary>
    /// Defaults to true, so each right-click log also asks for a capture unless the setting is
    /// turned off.
    /// </summary>
    private bool isCaptureWithEvent = true;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<MouseButtonEventArgs> LeftClickCmd => this.leftClickCmd ??= new RelayCommand<MouseButtonEventArgs>(e =>
                                                                                                                            {
                                                                                                                                this.ShowEventsRadial = false;
                                                                                                                            });

    private RelayCommand<MouseButtonEventArgs>? leftClickCmd;

    [JsonIgnore]
    public string NewCategoryName
    {
        get => this.newCategoryName;
        set => this.SetProperty(ref this.newCategoryName, value);
    }

    private string newCategoryName = string.Empty;

    [JsonIgnore]
    public string NewEventName
    {
        get => this.newEventName;
        set => this.SetProperty(ref this.newEventName, value);
    }

    private string newEventName = string.Empty;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand PopOutEventsCmd => this.popOutEventsCmd ??= new RelayCommand(() =>
                                                                                     {
                                                                                         // The window is created and shown on the UI thread
                                                                                         // and uses this same instance as its DataContext, so
                                                                                         // the pop-out and the bar share all state. The bar
                                                                                         // is then hidden.
                                                                                         this.dispatcher.Invoke(() =>
                                                                                                                {
                                                                                                                    var ew = new EventsWindow { DataContext = this };
                                                                                                                    ew.Show();
                                                                                                                });

                                                                                         this.ShowEventsBar = false;
                                                                                     });

    private RelayCommand? popOutEventsCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<MouseButtonEventArgs> RightClickCmd => this.rightClickCmd ??= new RelayCommand<MouseButtonEventArgs>(async e =>
                                                                                                                              {
                                                                                                                                  // The timestamp is taken at click time from the time
                                                                                                                                  // source, before the await, so the log time does not
                                                                                                                                  // include the save's delay.
                                                                                                                                  DateTimeOffset timestamp = this.timeSource.Now();

                                                                                                                                  // Logs a placeholder record with the text "Event",
                                                                                                                                  // empty strings and NotApplicable severity. The
                                                                                                                                  // radial commands later overwrite its Category,
                                                                                                                                  // EventName, Severity and Data.
                                                                                                                                  var logged = await this.EventsService.LogEventAsync(timestamp, "Event", string.Empty, Severity.NotApplicable, "").ConfigureAwait(false);
                                                                                                                                  this.lastEvent = logged;
                                                                                                                                  if (this.IsCaptureWithEvent)
                                                                                                                                  {
                                                                                                                                      // A capture is requested only when
                                                                                                                                      // IsCaptureWithEvent is on.
                                                                                                                                      this.eventCaptureNotifier?.RequestCapture();
                                                                                                                                  }
                                                                                                                                  this.toaster.ShowInformation("Event logged");

                                                                                                                                  // The previous log's data is cleared before the
                                                                                                                                  // service's current data is added, so
                                                                                                                                  // EventClickedCmd pairs fields with the values taken
                                                                                                                                  // at this log.
                                                                                                                                  this.eventData.Clear();

                                                                                                                                  this.eventData.Add(this.EventsService.GetDataForEventRecord());

                                                                                                                                  // Opens the radial so the user can label the record
                                                                                                                                  // just logged.
                                                                                                                                  this.ShowEventsRadial = true;
                                                                                                                              });

    private RelayCommand<MouseButtonEventArgs>? rightClickCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand SaveDefaultsCmd => this.saveDefaultsCmd ??= new RelayCommand(() =>
                                                                                     {
                                                                                         // Stores the current event definitions through the
                                                                                         // service as the defaults for this instance.
                                                                                         this.EventsService?.SaveEventsAsInstanceDefaults();
                                                                                     });

    private RelayCommand? saveDefaultsCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand SearchCmd => this.searchCmd ??= new RelayCommand(this.ApplyFilters);

    private RelayCommand? searchCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool Searching
    {
        get => this.searching;
        set => this.SetProperty(ref this.searching, value);
    }

    private bool searching;

    [JsonIgnore]
    public string SearchTerms
    {
        get => this.searchTerms;
        set => this.SetProperty(ref this.searchTerms, value);
    }

    private string searchTerms = string.Empty;

    /// <summary>
    /// A plain auto-property with no change notification. Changing it in code does not update
    /// bindings.
    /// </summary>
    [JsonIgnore]
    public KeyValuePair<string, PathGeometry> SelectedIcon { get; set; }

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public EventRecord? SelectedLog
    {
        get => this.selectedLog;
        set
        {
            // SetProperty returns false when the value is unchanged, so the selection service is
            // told only about real changes. The PropertyChanged event raised on a change also
            // refreshes EditingEventNames.
            if (!this.SetProperty(ref this.selectedLog, value))
            {
                return;
            }

            this.eventSelectionService.SelectedEvent = value;
        }
    }

    private EventRecord? selectedLog;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public int SelectedSeverity
    {
        get => this.selectedSeverity;
        set => this.SetProperty(ref this.selectedSeverity, value);
    }

    private int selectedSeverity;

    /// <summary>
    /// The bound argument sets ShowEventsBar directly, so the same command opens or closes the bar.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand<bool> SetShowEventsBarCmd => this.setShowEventsBarCmd ??= new RelayCommand<bool>(b => { this.ShowEventsBar = b; });

    private RelayCommand<bool>? setShowEventsBarCmd;

    public bool ShowEventsBar
    {
        get => this.showEventsBar;
        set => this.SetProperty(ref this.showEventsBar, value);
    }

    private bool showEventsBar;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool ShowEventsRadial
    {
        get => this.showEventsRadial;
        set => this.SetProperty(ref this.showEventsRadial, value);
    }

    private bool showEventsRadial;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public bool ShowSetup
    {
        get => this.showSetup;
        set => this.SetProperty(ref this.showSetup, value);
    }

    private bool showSetup;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand ToggleSearchCmd => this.toggleSearchCmd ??= new RelayCommand(() => { this.Searching = !this.Searching; });

    private RelayCommand? toggleSearchCmd;

    [Obfuscation(Exclude = true)]
    [JsonIgnore]
    public RelayCommand ToggleSetupCmd => this.toggleSetupCmd ??= new RelayCommand(() => { this.ShowSetup = !this.ShowSetup; });

    private RelayCommand? toggleSetupCmd;

    /// <summary>
    /// Flattens the tree into categories plus their events. ApplyFilters collects the checked
    /// Values from both levels, and Union drops repeated items.
    /// </summary>
    [JsonIgnore]
    private IEnumerable<ApertureTreeViewItem> AllEventItems => this.EventItems.Union(this.EventItems.SelectMany(e => e.Children));

    /// <summary>
    /// Copies only the two user settings from a clone and finishes synchronously. Any object that
    /// is not an EventsVM raises an ArgumentException.
    /// </summary>
    public Task ApplySettingsAsync(object clone)
    {
        if (clone is not EventsVM evm)
        {
            throw new ArgumentException("Settings must be an instance of EventsVM.", nameof(clone));
        }

        this.IsCaptureWithEvent = evm.IsCaptureWithEvent;
        this.ShowEventsBar = evm.ShowEventsBar;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Whichever disposal method runs first does the work; any later call returns at once.
        if (Interlocked.Exchange(ref this.disposeState, 1) != 0)
        {
            return;
        }

        // Cancelling before teardown makes pending SetEditingEventNames calls and clock callbacks
        // stop instead of touching cleared collections.
        this.disposeCts.Cancel();

        // The Task from DisposeManagedResources is not awaited here. Dispose returns once that
        // method reaches its first await, and the dispatcher clearing and token source disposal
        // finish afterward.
        this.DisposeManagedResources();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref this.disposeState, 1) != 0)
        {
            return;
        }

        this.disposeCts.Cancel();

        await this.DisposeManagedResources();
        GC.SuppressFinalize(this);
    }

    private static bool DefaultIsShuttingDown()
    {
        return false;
    }

    private void ApplyFilters()
    {
        // Emptiness is judged on all logged events, not on the filtered ones, so a search with no
        // matches still leaves this false.
        this.AreEventsEmpty = this.EventsService.LoggedEvents.Count == 0;

        // Filters by the search text, the checked severity values, and the checked category and
        // event names together.
        var loggedEvents = EventLogFilter.Filter(this.EventsService.LoggedEvents,
                                                 this.SearchTerms,
                                                 this.SeverityFilterItems.Where(v => v.IsChecked).Select(v => v.Value).ToList(),
                                                 this.AllEventItems.Where(v => v.IsChecked).Select(v => v.Value).ToList());

        // Updates FilteredEvents in place, ordered by Timestamp, rather than assigning a new
        // collection.
        this.FilteredEvents.MakeEqualToSorted(loggedEvents, e => e.Timestamp);
        // Rows may have changed, so the playback highlight is computed again against the new list.
        this.RefreshPlaybackHighlight();
    }

    private async Task DisposeManagedResources()
    {
        // Every subscription made in the constructor is removed, so the service and the clock no
        // longer hold this instance through handlers.
        this.EventsService.EventsUpdated -= this.EventsService_EventsUpdated;
        this.EventsService.LoggedEventsChanged -= this.EventsService_LoggedEventsChanged;
        this.EventsService.FieldsUpdated -= this.EventsService_FieldsUpdated;

        this.PropertyChanged -= this.EventsVM_PropertyChanged;

        if (this.playbackClock != null)
        {
            this.playbackClock.CurrentRecordedTimeChanged -= this.PlaybackClock_CurrentRecordedTimeChanged;
        }

        // During application shutdown the collections are left alone and only the token source is
        // disposed.
        if (this.appStateService.IsShuttingDown())
        {
            this.disposeCts.Dispose();
            return;
        }

        // Bound collections are cleared on the UI thread, and any exception while clearing is
        // swallowed so the token source is still disposed.
        await this.dispatcher.InvokeAsync(() =>
        {
            try
            {
                this.FilteredEvents.Clear();
                this.EventItems.Clear();
                this.EventFilterItems.Clear();
                this.SeverityFilterItems.Clear();
                this.SelectedDataFields.Clear();
                this.Icons.Clear();
                this.EditingEventNames.Clear();
                this.DataFields.Clear();
            }
            catch
            {
                //ignored
            }
        });

        this.disposeCts.Dispose();
    }

    /// <summary>
    /// The event handler is async void, so the rebuild runs in the background and its exceptions
    /// are not returned to the service.
    /// </summary>
    private async void EventsService_EventsUpdated(object? sender, IEnumerable<InspectionEventCategory> e)
    {
        await this.SetEventItemsAsync(e);
    }

    private void EventsService_FieldsUpdated(object? sender, EventArgs e)
    {
        // Invoke blocks the raising thread until DataFields matches the service's current fields.
        this.dispatcher.Invoke(() => this.DataFields.MakeEqualTo(this.EventsService.GetDataFields()));
    }

    private void EventsService_LoggedEventsChanged(object? sender, EventArgs e)
    {
        // Filtering runs on whichever thread raised the event.
        this.ApplyFilters();
    }

    private void EventsVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e == null)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // Only SelectedLog changes are handled; the token lets disposal stop the delayed
            // refresh.
            case nameof(this.SelectedLog):
                this.SetEditingEventNames(this.disposeCts.Token);
                break;
        }
    }

    private int GetSeverity(EventRecord eventRecord)
    {
        // Matches the first definition whose Name equals the record's EventName, and uses 0 when
        // none matches.
        return this.EventsService.GetAllEvents().FirstOrDefault(a => a.Name == eventRecord.EventName)?.Severity ?? 0;
    }

    private void PlaybackClock_CurrentRecordedTimeChanged(object? sender, DateTimeOffset? timestamp)
    {
        // Clock ticks that arrive after disposal began are ignored.
        if (this.disposeCts.IsCancellationRequested)
        {
            return;
        }

        // The highlight update is queued on the UI thread and not awaited, so the clock's thread
        // is not blocked.
        _ = this.dispatcher.InvokeAsync(() => this.UpdatePlaybackActiveEvent(timestamp));
    }

    private void RefreshPlaybackHighlight()
    {
        if (this.playbackClock == null)
        {
            return;
        }

        // When the clock has no current recorded time, null is passed, and the highlighter
        // receives no playback time.
        this.UpdatePlaybackActiveEvent(this.playbackClock.TryGetCurrentRecordedTime(out DateTimeOffset timestamp) ? timestamp : null);
    }

    /// <summary>
    /// Async void with a 100 ms delay, so quick changes in selection each start their own run. Each
    /// run reads SelectedLog again after the delay and uses whatever is selected then.
    /// </summary>
    private async void SetEditingEventNames(CancellationToken cancellationToken)
    {
        // With no selection the names are cleared at once, on the calling thread, with no delay.
        if (this.SelectedLog == null)
        {
            this.EditingEventNames.Clear();
            return;
        }

        // ConfigureAwait(false) lets the rest resume off the UI thread, which is why the
        // collection changes below go through dispatcher.Invoke.
        await Task.Delay(100).ConfigureAwait(false);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            if (this.SelectedLog == null)
            {
                return;
            }

            // The category is found by comparing the selected record's Category with the top-level
            // tree values.
            var cat = this.EventItems.FirstOrDefault(e => e.Value == this.SelectedLog.Category);

            // An unknown category leaves the editor with no names to offer.
            if (cat == null)
            {
                this.dispatcher.Invoke(this.EditingEventNames.Clear);
                return;
            }

            // Cancellation throws here and is caught below, so disposal ends the refresh without
            // an error.
            cancellationToken.ThrowIfCancellationRequested();

            // Deferred query over the category's children; it is enumerated inside the dispatcher
            // call.
            var newEvents = cat.Children.Select(c => c.Value);

            if (newEvents == this.EditingEventNames)
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Clear and refill run in one UI-thread call, so bindings see the new names together.
            this.dispatcher.Invoke(() =>
            {
                this.EditingEventNames.Clear();
                this.EditingEventNames.AddRange(newEvents);
            });

        }
        catch
        {
            //ignored
        }
    }

    /// <summary>
    /// Builds the whole tree in a temporary list before touching the bound collection, then applies
    /// it in one dispatcher call.
    /// </summary>
    private async Task SetEventItemsAsync(IEnumerable<InspectionEventCategory> categories)
    {
        var tempEvents = new List<ApertureTreeViewItem>();

        foreach (var c in categories)
        {
            PathGeometry? icon = null;
            try
            {
                // FindResource throws when no resource has that key; the exception is swallowed
                // and the category is shown without an icon.
                icon = Application.Current.FindResource(c.Icon) as PathGeometry;
            }
            catch
            {
                //ignored
            }

            var catParent = new ApertureTreeViewItem(c.Name, icon);

            foreach (var e in c.InspectionEvents)
            {
                // Event children get no icon but keep the definition's severity and fields, which
                // the radial and the filters read.
                catParent.Children.Add(new(e.Name, null, e.Severity, e.Fields));
            }

            tempEvents.Add(catParent);
        }

        // MakeEqualTo changes EventItems in place on the UI thread. PropertyChanged is raised too,
        // and DataFields is resynced at the same time.
        await this.dispatcher.InvokeAsync(() =>
        {
            this.EventItems.MakeEqualTo(tempEvents);
            this.OnPropertyChanged(nameof(this.EventItems));
            this.DataFields.MakeEqualTo(this.EventsService.GetDataFields());
        }).ConfigureAwait(false);
    }

    private void UpdatePlaybackActiveEvent(DateTimeOffset? playbackTime)
    {
        // Passes the current filtered rows and the playback time to the highlighter, which decides
        // which event is active.
        this.playbackEventHighlighter.UpdatePlaybackActiveEvent(this.FilteredEvents, playbackTime);
    }

}
