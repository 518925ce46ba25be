/*
 * Defined data, data logging and time sources, joined as AddSoldeNiaWpf joins them: lines pushed
 * through DataRelayService are defined by datadefinitions.json, logged while recording to
 * datalog.csv and the project, set the data clock in two time zones, are found again by time, and
 * give their values to an event defined with their fields.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.Tests;

// Runs alone: the time-zone test changes the process's zone.
[CollectionDefinition(nameof(DefinedDataTests), DisableParallelization = true)]
public class DefinedDataCollection;

[Collection(nameof(DefinedDataTests))]
public sealed class DefinedDataTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("defined");
    private readonly ServiceProvider services = new ServiceCollection().AddSoldeNiaWpf().AddSingleton<IUiDispatcher, InlineDispatcher>().BuildServiceProvider();

    public void Dispose()
    {
        services.Dispose();
        root.Delete(true);
    }

    // Stands in for a sensor: a data source that passes the lines it is given.
    private sealed class Sensor(string name) : ISenderReceiver<CommunicationData>
    {
        public event EventHandler<string>? DataReceived;
        public Task SendAsync(CommunicationData data) => Task.CompletedTask;
        public void Push(string line) => DataReceived?.Invoke(this, line);
        public override string ToString() => name;
    }

    private Sensor AddSensor(string name)
    {
        var sensor = new Sensor(name);
        services.GetRequiredService<DataRelayService>().Add(sensor);
        return sensor;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition(), "timed out");
    }

    private async Task<IProjectContext> OpenProjectAsync()
    {
        var context = services.GetRequiredService<IProjectContext>();
        await context.InitializeAsync(root.CreateSubdirectory("project"));
        return context;
    }

    [Fact]
    public async Task KnownSentencesAreDefinedAndASilentSenderIsDropped()
    {
        var repo = services.GetRequiredService<DefinedDataRepo>();
        var (gps, gyro) = (AddSensor("GPS"), AddSensor("Gyro"));

        gps.Push("$GPGGA,123519.00,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n$GPZDA,123519.00,04,07,2030,00,00*60");
        gyro.Push("$HEHDT,274.07,T*03");
        gyro.Push("$XXHDT,no heading");

        var data = repo.CombinedData.ToDictionary();
        Assert.Equal(("123519.00", "4807.038,N", "01131.000,E"), (data["Time"], data["Latitude"], data["Longitude"]));
        Assert.Equal(("123519.00", "274.07"), (data["DateTime"], data["Heading"]));

        // The GPS falls silent: its fields pass ten seconds of age and the cleanup drops it.
        foreach (var field in repo.Data.Single(d => d.Key == gps).Value.Values)
            field.Timestamp -= TimeSpan.FromSeconds(11);
        await Until(() => Task.FromResult(!repo.Data.ContainsKey(gps)));
        Assert.Equal("274.07", Assert.Single(repo.CombinedData).Value);
    }

    [Fact]
    public async Task WhileRecordingLinesAreLoggedToTheInspectionDirectoryAndTheProject()
    {
        var context = await OpenProjectAsync();
        var inspection = services.GetRequiredService<InspectionDirectoryService>();
        await inspection.SetInspectionDirectoryAsync(Path.Combine(root.FullName, "Site A", "Pipe 1"));
        await new DataLoggingHostedService(services).StartAsync(default);
        await Task.Delay(250); // the project log takes one line per 200 ms, counted from its start
        var sensor = AddSensor("Gyro");
        var file = new FileInfo(Path.Combine(inspection.CurrentDirectory!.FullName, "datalog.csv"));

        sensor.Push("$HEHDT,1.0,T");
        await inspection.StartAsync();
        Assert.Equal("Recording", inspection.GetStatus());
        sensor.Push("$HEHDT,2.0,T");
        await Until(async () => File.Exists(file.FullName) && (await context.DataLogs.GetAllAsync()).Count == 1);
        var line = Assert.Single(File.ReadAllLines(file.FullName));
        Assert.True(DataLog.TryParse(line, out var logged));
        Assert.Equal("$HEHDT,2.0,T", logged.Data);
        Assert.Equal("$HEHDT,2.0,T", Assert.Single(await context.DataLogs.GetAllAsync()).Data);

        // A line held back within the project log's write interval is written when recording stops.
        await Task.Delay(250);
        sensor.Push("$HEHDT,2.5,T");
        await inspection.StopAsync();
        await Until(async () => (await context.DataLogs.GetAllAsync()).Count == 2);
        await Task.Delay(300);
        sensor.Push("$HEHDT,3.0,T");
        await Task.Delay(500);
        Assert.Equal(2, File.ReadAllLines(file.FullName).Length);
        Assert.Equal(["$HEHDT,2.0,T", "$HEHDT,2.5,T"], (await context.DataLogs.GetAllAsync()).Select(d => d.Data));
    }

    [Fact]
    public async Task DataTimeSetsTheDataClockInAnyTimeZone()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        try
        {
            foreach (var tz in new[] { "Asia/Tokyo", "America/New_York" })
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
                Assert.NotEqual(TimeSpan.Zero, TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));

                using var scope = new ServiceCollection().AddSoldeNiaWpf().BuildServiceProvider();
                var relay = scope.GetRequiredService<DataRelayService>();
                var clock = scope.GetRequiredService<ITimeSourceService>();
                // The setting chooses the data clock among the composite's sources.
                await scope.GetRequiredService<TimeSourceVM>().ApplySettingsAsync(
                    new TimeSourceVM { SelectedTimeSourceType = typeof(DataTimeSource).AssemblyQualifiedName });
                var (gps, other) = (new Sensor("GPS"), new Sensor("Other"));
                relay.Add(gps);
                relay.Add(other);

                // A GPS two hours ahead of this machine; the first source sending a time is followed.
                var ahead = DateTimeOffset.UtcNow.AddHours(2);
                gps.Push($"$GPZDA,{ahead.ToString("HHmmss.ff", CultureInfo.InvariantCulture)},04,07,2030,00,00");
                other.Push("$GPZDA,000000.00,04,07,2030,00,00");

                Assert.InRange(clock.Now() - ahead, TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1));
                Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow), clock.Now().Offset);

                // Six digits that are no time of day leave the clock as it was.
                gps.Push("$GPZDA,996000.00,04,07,2030,00,00");
                Assert.InRange(clock.Now() - ahead, TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task HistoricalDataIsTheDefinedDataNearestATime()
    {
        var context = await OpenProjectAsync();
        var time = new DateTimeOffset(2030, 7, 4, 12, 0, 0, TimeSpan.FromHours(2));
        await context.DataLogs.AddRangeAsync([
            new DataLog(time.AddMilliseconds(-600), "$HEHDT,10.0,T"),
            new DataLog(time.AddMilliseconds(200), "$HEHDT,20.0,T"),
            new DataLog(time.AddMilliseconds(-900), "$GPGGA,095959.10,4807.038,N,01131.000,E,1"),
            new DataLog(time.AddSeconds(3), "$GPGGA,100003.00,4807.000,N,01131.000,E,1")]);

        var data = await services.GetRequiredService<HistoricalDataService>().GetDefinedDataAtTime(time, TimeSpan.FromSeconds(1));

        Assert.Equal(("20.0", "095959.10"), (data["Heading"], data["Time"]));
        Assert.Empty(await services.GetRequiredService<HistoricalDataService>().GetDefinedDataAtTime(time.AddHours(1), TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task AnEventDefinedWithDataFieldsFindsTheirValuesWhenLogged()
    {
        await OpenProjectAsync();
        var events = services.GetRequiredService<EventsService>();
        await Until(() => Task.FromResult(events.Categories.Count > 0));
        AddSensor("Gyro").Push("$HEHDT,274.07,T*03");

        // The events setup offers the defined data's fields; the new event takes the ticked one.
        Assert.Contains("Heading", events.GetDataFields());
        await events.CreateEvent("Heading check", "Camera", 1, ["Heading"]);

        var data = events.GetDataForEventRecord();
        Assert.Equal(["274.07"], events.GetAllEvents().Single(e => e.Name == "Heading check").Fields.Select(f => data[f]));
    }

    [Fact]
    public async Task ProjectDefinitionsLoadOnlyOnceAProjectIsOpen()
    {
        var provider = new DBDataDefinitionProvider(services.GetRequiredService<IProjectContext>());
        Assert.Empty(provider.GetDefinitions());

        var stores = await new SoldeNia.WPF.Shared.Projects.Persistence.ProjectStoresFactory().CreateAsync(
            Path.Combine(root.CreateSubdirectory("project").FullName, "project.db"));
        await stores.EnsureCreatedAsync();
        await stores.DataDefinitions.SaveAsync([new DataDefinition { Expression = "^x(\\d)", Definitions = { [0] = "Depth" } }]);
        await OpenProjectAsync();

        await Until(() => Task.FromResult(provider.GetDefinitions().Count == 1));
    }

    [Fact]
    public async Task OperationLoggerRetriesWhileTheFileIsHeld()
    {
        var file = new FileInfo(Path.Combine(root.FullName, "operationlog.csv"));
        var logger = new OperationLogger(new FileLogger(file), new CompositeTimeSource());
        var held = new FileStream(file.FullName, FileMode.Create, FileAccess.Write, FileShare.None);

        var logging = logger.LogAsync("Recording started", file);
        await Task.Delay(300);
        Assert.False(logging.IsCompleted);
        held.Dispose();
        await logging;

        Assert.EndsWith(",Recording started", Assert.Single(File.ReadAllLines(file.FullName)));
    }
}
