/*
 * The events of the open project: the logged events (IProjectContext.Events) and the event
 * categories with their events (IProjectContext.EventDefinitions), reloaded when the project
 * changes, and the live defined data an event record takes. Its events are raised on the UI thread.
 */
using System.IO;
using System.Text.Json;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.Eventing.Services;

public class EventsService
{
    private readonly IDefinedDataRepo definedDataRepo;
    private readonly IUiDispatcher dispatcher;
    private readonly List<EventRecord> loggedEvents = new();
    private readonly IProjectContext projectContext;
    private readonly SemaphoreSlim saveLock = new(1, 1);
    private List<InspectionEventCategory> categories = new();

    public EventsService(IProjectContext projectContext, IDefinedDataRepo definedDataRepo, IUiDispatcher dispatcher)
    {
        this.projectContext = projectContext;
        this.definedDataRepo = definedDataRepo;
        this.dispatcher = dispatcher;
        this.definedDataRepo.FieldsUpdated += (_, e) => this.FieldsUpdated?.Invoke(this, e);
        this.projectContext.ProjectChanged += (_, _) => _ = this.ReloadAsync();

        if (this.projectContext.IsLoaded)
        {
            _ = this.ReloadAsync();
        }
    }

    public event EventHandler<IEnumerable<InspectionEventCategory>>? EventsUpdated;

    public event EventHandler? FieldsUpdated;

    public event EventHandler? LoggedEventsChanged;

    public IReadOnlyList<InspectionEventCategory> Categories => this.categories;

    public IReadOnlyList<EventRecord> LoggedEvents => this.loggedEvents;

    /// <summary>The current project-plan item, the plan's label of its selected folder; each logged event takes it.</summary>
    public string ProjectPlanItem { get; set; } = string.Empty;

    public Task CreateEvent(string name, string category, int severity, IEnumerable<string> fields)
    {
        var cat = this.categories.FirstOrDefault(c => c.Name == category) ?? throw new InvalidOperationException($"No event category {category}.");

        if (string.IsNullOrWhiteSpace(name) || cat.InspectionEvents.Any(e => e.Name == name))
        {
            throw new ArgumentException("The event needs a name not yet used in its category.", nameof(name));
        }

        cat.InspectionEvents.Add(new InspectionEvent(name, severity, fields.ToList()));
        return this.SaveCategoriesAsync();
    }

    public Task CreateEventCategory(string name, string iconKey)
    {
        if (string.IsNullOrWhiteSpace(name) || this.categories.Any(c => c.Name == name))
        {
            throw new ArgumentException("The category needs a name not yet used.", nameof(name));
        }

        this.categories = [.. this.categories, new InspectionEventCategory { Name = name, Icon = iconKey }];
        return this.SaveCategoriesAsync();
    }

    public Task DeleteCategory(string name)
    {
        if (this.categories.FirstOrDefault(c => c.Name == name)?.InspectionEvents.Count > 0)
        {
            throw new InvalidOperationException($"Event category {name} still has events.");
        }

        this.categories = this.categories.Where(c => c.Name != name).ToList();
        return this.SaveCategoriesAsync();
    }

    public Task DeleteEvent(string name, string? category)
    {
        this.categories.FirstOrDefault(c => c.Name == category)?.InspectionEvents.RemoveAll(e => e.Name == name);
        return this.SaveCategoriesAsync();
    }

    public async Task DeleteLoggedEventAsync(EventRecord? eventRecord)
    {
        if (eventRecord == null)
        {
            return;
        }

        await this.projectContext.Events.DeleteAsync(eventRecord.Id).ConfigureAwait(false);
        await this.dispatcher.InvokeAsync(() =>
        {
            this.loggedEvents.RemoveAll(e => e.Id == eventRecord.Id);
            this.LoggedEventsChanged?.Invoke(this, EventArgs.Empty);
        }).ConfigureAwait(false);
    }

    public List<InspectionEvent> GetAllEvents() => this.categories.SelectMany(c => c.InspectionEvents).ToList();

    public Dictionary<string, string> GetDataForEventRecord()
    {
        var data = new Dictionary<string, string>();
        foreach (var datum in this.definedDataRepo.CombinedData)
        {
            data[datum.Key] = datum.Value;
        }

        return data;
    }

    public IEnumerable<string> GetDataFields() => this.definedDataRepo.CombinedData.Select(d => d.Key).Distinct().ToList();

    public async Task<EventRecord> LogEventAsync(DateTimeOffset time, string category, string name, Severity severity, string data)
    {
        var logged = await this.projectContext.Events.AddAsync(new EventRecord(time, category, name, severity, data, this.ProjectPlanItem)).ConfigureAwait(false);
        await this.dispatcher.InvokeAsync(() =>
        {
            this.loggedEvents.Add(logged);
            this.LoggedEventsChanged?.Invoke(this, EventArgs.Empty);
        }).ConfigureAwait(false);
        return logged;
    }

    /// <summary>Reads the open project's event categories and logged events and announces them.</summary>
    private async Task ReloadAsync()
    {
        var cats = await this.projectContext.EventDefinitions.GetCategoriesAsync().ConfigureAwait(false);
        var logged = await this.projectContext.Events.GetAllAsync().ConfigureAwait(false);
        this.categories = cats.ToList();
        await this.dispatcher.InvokeAsync(() =>
        {
            this.loggedEvents.Clear();
            this.loggedEvents.AddRange(logged);
            this.EventsUpdated?.Invoke(this, this.categories);
            this.LoggedEventsChanged?.Invoke(this, EventArgs.Empty);
        }).ConfigureAwait(false);
    }

    /// <summary>Keeps the project's categories as the ones every new project starts with.</summary>
    public void SaveEventsAsInstanceDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InspectionEventDefaults.SavedDefaultsPath)!);
        File.WriteAllText(InspectionEventDefaults.SavedDefaultsPath, JsonSerializer.Serialize(this.categories));
    }

    public async Task UpdateLoggedEventAsync(EventRecord eventRecord)
    {
        await this.projectContext.Events.UpdateAsync(eventRecord).ConfigureAwait(false);
        await this.dispatcher.InvokeAsync(() => this.LoggedEventsChanged?.Invoke(this, EventArgs.Empty)).ConfigureAwait(false);
    }

    private async Task SaveCategoriesAsync()
    {
        var snapshot = this.categories;
        await this.dispatcher.InvokeAsync(() => this.EventsUpdated?.Invoke(this, snapshot)).ConfigureAwait(false);
        await this.saveLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await this.projectContext.EventDefinitions.SaveCategoriesAsync(snapshot).ConfigureAwait(false);
        }
        finally
        {
            this.saveLock.Release();
        }
    }
}
