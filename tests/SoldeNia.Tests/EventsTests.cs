/*
 * Inspection events: EventsService over a real project in a temporary folder (logging, editing and
 * deleting events, defining categories and events, an event the locked database refuses) and
 * EventsVM's filter rules for the log.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.Tests;

[CollectionDefinition(nameof(EventsTests), DisableParallelization = true)]
public class EventsTestsCollection
{
}

// Not run beside other tests: one test points the per-user defaults file at its own folder.
[Collection(nameof(EventsTests))]
public class EventsTests : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("events-");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        this.folder.Delete(true);
    }

    [Fact]
    public async Task LoggedEventIsStoredEditedAndDeleted()
    {
        var (service, context) = await this.OpenAsync();
        service.ProjectPlanItem = "Riser A";
        var time = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);

        var logged = await service.LogEventAsync(time, "Anomaly / Issue", "Corrosion", Severity.Low, "Depth,12");

        var stored = Assert.Single(await context.Events.GetAllAsync());
        Assert.Equal((time, "Anomaly / Issue", "Corrosion", Severity.Low, "Depth,12", "Riser A"),
                     (stored.Timestamp, stored.Category, stored.EventName, stored.Severity, stored.Data, stored.ProjectPlanItem));
        Assert.Same(logged, Assert.Single(service.LoggedEvents));

        logged.EventName = "Bare Metal";
        logged.Severity = Severity.Medium;
        await service.UpdateLoggedEventAsync(logged);
        stored = Assert.Single(await context.Events.GetAllAsync());
        Assert.Equal(("Bare Metal", Severity.Medium), (stored.EventName, stored.Severity));

        await service.DeleteLoggedEventAsync(logged);
        Assert.Empty(await context.Events.GetAllAsync());
        Assert.Empty(service.LoggedEvents);

        // The project's store, waiting 1 s instead of 30 on a database another connection holds
        // through every attempt: the event is refused, not handed back as stored.
        var database = Path.Combine(context.ProjectDirectory, context.Project!.DatabaseFileName);
        var store = new EfCoreProjectEventStore(new PooledDbContextFactory<ReviewStudioDbContext>(
            new DbContextOptionsBuilder<ReviewStudioDbContext>().UseSqlite($"Data Source={database};Pooling=False;Default Timeout=1").Options));
        using var holder = new SqliteConnection($"Data Source={database};Pooling=False");
        holder.Open();
        using var exclusive = holder.CreateCommand();
        exclusive.CommandText = "BEGIN EXCLUSIVE";
        exclusive.ExecuteNonQuery();
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.AddAsync(new EventRecord(time, "Camera", "Obscured Target", Severity.NotApplicable, "", "")));
    }

    [Fact]
    public async Task ReopenedProjectReloadsItsLog()
    {
        var (service, _) = await this.OpenAsync();
        await service.LogEventAsync(DateTimeOffset.UtcNow, "Camera", "Obscured Target", Severity.NotApplicable, "");

        var (reopened, _) = await this.OpenAsync();

        Assert.Equal("Obscured Target", Assert.Single(reopened.LoggedEvents).EventName);
    }

    [Fact]
    public async Task CategoriesAndEventsAreCreatedAndDeleted()
    {
        var (service, context) = await this.OpenAsync();
        IEnumerable<InspectionEventCategory>? announced = null;
        service.EventsUpdated += (_, c) => announced = c;

        await service.CreateEventCategory("Pipeline", "Waves");
        await service.CreateEvent("Free Span", "Pipeline", 2, ["KP", "Depth"]);

        var saved = (await context.EventDefinitions.GetCategoriesAsync()).Single(c => c.Name == "Pipeline");
        var freeSpan = Assert.Single(saved.InspectionEvents);
        Assert.Equal(("Waves", "Free Span", 2), (saved.Icon, freeSpan.Name, freeSpan.Severity));
        Assert.Equal(["KP", "Depth"], freeSpan.Fields);
        Assert.Contains(announced!, c => c.Name == "Pipeline");
        Assert.Equal(2, service.GetAllEvents().Single(e => e.Name == "Free Span").Severity);

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteCategory("Pipeline"));

        await service.DeleteEvent("Free Span", "Pipeline");
        await service.DeleteCategory("Pipeline");
        Assert.DoesNotContain(await context.EventDefinitions.GetCategoriesAsync(), c => c.Name == "Pipeline");
    }

    [Fact]
    public async Task DuplicateOrNamelessDefinitionsAreRefused()
    {
        var (service, _) = await this.OpenAsync();

        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateEventCategory("Camera", "CameraPath"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateEventCategory(" ", "CameraPath"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateEvent("Obscured Target", "Camera", 0, []));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateEvent("Glare", "No such category", 0, []));
    }

    [Fact]
    public async Task SavedInstanceDefaultsSeedTheNextNewProject()
    {
        var (service, _) = await this.OpenAsync();
        await service.CreateEventCategory("Pipeline", "Waves");
        await service.CreateEvent("Free Span", "Pipeline", 2, ["KP"]);
        var original = InspectionEventDefaults.SavedDefaultsPath;
        InspectionEventDefaults.SavedDefaultsPath = Path.Combine(this.folder.FullName, "defaults", "EventDefaults.json");
        try
        {
            service.SaveEventsAsInstanceDefaults();
            var next = new ProjectContext(new ProjectStoresFactory());
            await next.InitializeAsync(this.folder.CreateSubdirectory("next"));

            var freeSpan = (await next.EventDefinitions.GetCategoriesAsync()).Single(c => c.Name == "Pipeline").InspectionEvents.Single();
            Assert.Equal(("Free Span", 2, "KP"), (freeSpan.Name, freeSpan.Severity, freeSpan.Fields.Single()));
        }
        finally
        {
            InspectionEventDefaults.SavedDefaultsPath = original;
        }
    }

    [Fact]
    public void FiltersNarrowTheLogBySearchSeverityAndEvent()
    {
        var log = new[]
        {
            new EventRecord(DateTimeOffset.UtcNow, "Anomaly / Issue", "Corrosion", Severity.Low, ""),
            new EventRecord(DateTimeOffset.UtcNow, "Anomaly / Issue", "Crack or Fracture", Severity.High, ""),
            new EventRecord(DateTimeOffset.UtcNow, "Camera", "Obscured Target", Severity.NotApplicable, ""),
        };

        Assert.Equal(log, EventLogFilter.Filter(log, "", [], []));
        Assert.Equal([log[2]], EventLogFilter.Filter(log, "Camera", [], []));
        Assert.Equal([log[1]], EventLogFilter.Filter(log, "Crack", [], []));
        Assert.Equal([log[0], log[1]], EventLogFilter.Filter(log, "", [1, 3], []));
        Assert.Equal([log[0], log[2]], EventLogFilter.Filter(log, "", [], ["Corrosion", "Obscured Target"]));
        Assert.Equal([log[1]], EventLogFilter.Filter(log, "Anomaly", [3], ["Corrosion", "Crack or Fracture"]));
        Assert.Empty(EventLogFilter.Filter(log, "corrosion", [], []));
    }

    private async Task<(EventsService Service, ProjectContext Context)> OpenAsync()
    {
        var context = new ProjectContext(new ProjectStoresFactory());
        var service = new EventsService(context, new NoDefinedData(), new InlineDispatcher());
        var loaded = new TaskCompletionSource();
        service.LoggedEventsChanged += (_, _) => loaded.TrySetResult();
        await context.InitializeAsync(this.folder);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return (service, context);
    }


    private sealed class NoDefinedData : IDefinedDataRepo
    {
        public event EventHandler? FieldsUpdated { add { } remove { } }

        public IEnumerable<KeyValuePair<string, string>> CombinedData => [];
    }
}
