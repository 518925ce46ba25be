/*
 * Projects: a new project folder gets its file, its tables and the default event categories and
 * reopens; each store round-trips what it saves; the start page's view model activates, lists,
 * filters, removes and clears recent projects.
 */
using Microsoft.EntityFrameworkCore;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.Tests;

public sealed class ProjectTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("project");

    public void Dispose() => root.Delete(true);

    private async Task<IProjectStores> NewStoresAsync()
    {
        var stores = await new ProjectStoresFactory().CreateAsync(Path.Combine(root.FullName, "project.db"));
        await stores.EnsureCreatedAsync();
        return stores;
    }

    [Fact]
    public async Task NewProjectFolderGetsFileTablesAndDefaultCategoriesAndReopens()
    {
        var folder = new DirectoryInfo(Path.Combine(root.FullName, "Dive 1"));
        var context = new ProjectContext(new ProjectStoresFactory());
        await context.InitializeAsync(folder);

        var file = Path.Combine(folder.FullName, "project.sproj");
        Assert.True(File.Exists(file));
        Assert.True(File.Exists(Path.Combine(folder.FullName, "project.db")));
        var categories = await context.EventDefinitions.GetCategoriesAsync();
        Assert.Equal(InspectionEventDefaults.Create().Select(c => c.Name), categories.Select(c => c.Name));

        var reopened = new ProjectContext(new ProjectStoresFactory());
        await reopened.InitializeAsync(new FileInfo(file));
        Assert.True(reopened.IsLoaded);
        Assert.Equal("Dive 1", reopened.Project.Name);
        Assert.Equal(categories.Count, (await reopened.EventDefinitions.GetCategoriesAsync()).Count);
    }

    [Fact]
    public async Task DatabaseMadeWithoutMigrationsIsAdoptedNotRecreated()
    {
        var dbFile = Path.Combine(root.FullName, "project.db");
        var options = new DbContextOptionsBuilder<ReviewStudioDbContext>().UseSqlite($"Data Source={dbFile};Pooling=False").Options;
        await using (var db = new ReviewStudioDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
        }

        var stores = await NewStoresAsync();
        await stores.DataLogs.AddAsync(new DataLog(DateTimeOffset.UtcNow, "x"));
        Assert.Single(await stores.DataLogs.GetAllAsync());
    }

    [Fact]
    public async Task EventStoreAddsUpdatesAndDeletes()
    {
        var events = (await NewStoresAsync()).Events;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var saved = await events.AddAsync(new EventRecord(time, "Anomaly", "Corrosion", Severity.High, "d", "Pipe 1"));
        Assert.True(saved.Id > 0);

        saved.Data = "changed";
        await events.UpdateAsync(saved);
        var read = Assert.Single(await events.GetAllAsync());
        Assert.Equal((time, "Corrosion", Severity.High, "changed", "Pipe 1"), (read.Timestamp, read.EventName, read.Severity, read.Data, read.ProjectPlanItem));

        await events.DeleteAsync(saved.Id);
        Assert.Empty(await events.GetAllAsync());
    }

    [Fact]
    public async Task MediaStoreRoundTripsVideosAndImages()
    {
        var media = (await NewStoresAsync()).Media;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var video = new VideoInfo { ChannelNumber = 2, Created = time, Path = "v.mp4", SessionId = Guid.NewGuid() };
        await media.AddVideoAsync(video);
        video.Duration = TimeSpan.FromMinutes(3);
        await media.UpdateVideoAsync(video);
        await media.AddImageAsync(new ImageInfo { ChannelNumber = 2, Created = time.AddSeconds(1), Path = "i.png" });

        var read = Assert.Single(await media.GetVideosAsync());
        Assert.Equal((2, time, TimeSpan.FromMinutes(3), "v.mp4", video.SessionId), (read.ChannelNumber, read.Created, read.Duration, read.Path, read.SessionId));
        Assert.Equal("i.png", (await media.GetImageAtTimeAsync(time, 2, TimeSpan.FromSeconds(2)))?.Path);
        Assert.Null(await media.GetImageAtTimeAsync(time, 1, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task DataLogStoreRoundTripsAndFindsNearestData()
    {
        var logs = (await NewStoresAsync()).DataLogs;
        var time = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        await logs.AddRangeAsync([new DataLog(time, "$A,1"), new DataLog(time.AddSeconds(5), "$A,2")]);

        Assert.Equal(["$A,1", "$A,2"], (await logs.GetAllAsync()).Select(l => l.Data));
        Assert.Equal("$A,2", await logs.GetDataAtTimeAsync(time.AddSeconds(4), TimeSpan.FromSeconds(3)));
        Assert.Single(await logs.GetRangeAsync(time.AddSeconds(1), time.AddSeconds(9)));
    }

    [Fact]
    public async Task DefinitionStoresReplaceWhatTheySaved()
    {
        var stores = await NewStoresAsync();
        await stores.DataDefinitions.SaveAsync([new DataDefinition { Expression = "old" }]);
        await stores.DataDefinitions.SaveAsync([new DataDefinition { Expression = "^x", Definitions = { [1] = "Depth" } }]);
        var definition = Assert.Single(await stores.DataDefinitions.GetAsync());
        Assert.Equal(("^x", "Depth"), (definition.Expression, definition.Definitions[1]));

        await stores.InspectionEvents.SaveCategoriesAsync([new InspectionEventCategory { Name = "C", Icon = "I", InspectionEvents = [new InspectionEvent("E", 2, ["a", "b"], false)] }]);
        var category = Assert.Single(await stores.InspectionEvents.GetCategoriesAsync());
        var evt = Assert.Single(category.InspectionEvents);
        Assert.Equal(("C", "I", "E", 2, false), (category.Name, category.Icon, evt.Name, evt.Severity, evt.TakeStill));
        Assert.Equal(["a", "b"], evt.Fields);
    }
}
