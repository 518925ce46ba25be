/*
 * Settings that persist: the JSON settings store on a temporary file, joined as AddSoldeNiaWpf joins
 * it, with stand-in settings shaped like the owners' (events, time source, data sources), whose
 * classes are not in the build yet.
 */
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.Tests;

[Obfuscation(Exclude = true)]
public class EventsSetting : ObservableObject, ISetting
{
    private bool showEventsBar;

    [PrimaryKey]
    public int Id { get; set; }
    public bool IsCaptureWithEvent { get; set; }
    public bool ShowEventsBar { get => showEventsBar; set => SetProperty(ref showEventsBar, value); }
    public int Count { get; set; }

    public Task ApplySettingsAsync(object clone)
    {
        var other = (EventsSetting)clone;
        (IsCaptureWithEvent, ShowEventsBar, Count) = (other.IsCaptureWithEvent, other.ShowEventsBar, other.Count);
        return Task.CompletedTask;
    }
}

[Obfuscation(Exclude = true)]
public class TimeSourceSetting : ISetting
{
    [PrimaryKey]
    public int Id { get; set; }
    public string? SelectedTimeSourceType { get; set; }

    public Task ApplySettingsAsync(object clone)
    {
        SelectedTimeSourceType = ((TimeSourceSetting)clone).SelectedTimeSourceType;
        return Task.CompletedTask;
    }
}

[Obfuscation(Exclude = true)]
public class DataSourcesSetting : ISetting, IPrepareToSave
{
    [PrimaryKey]
    public int Id { get; set; }
    public List<string> Dtos { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> Live { get; } = [];

    public void PrepareToSave() => Dtos = Live.ToList();

    public Task ApplySettingsAsync(object clone)
    {
        Live.AddRange(((DataSourcesSetting)clone).Dtos);
        return Task.CompletedTask;
    }
}

public sealed class SettingsTests : IDisposable
{
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("settings");
    private FileInfo SettingsFile => new(Path.Combine(root.FullName, "settings.json"));

    public void Dispose() => root.Delete(true);

    private async Task<(SettingsHostedService, ServiceProvider)> StartAsync(params ISetting[] owners)
    {
        var services = new ServiceCollection().AddSoldeNiaWpf();
        services.AddSingleton(new JSONFileCRUD(SettingsFile));
        foreach (var owner in owners)
            services.AddSingleton<ISetting>(owner);
        var provider = services.BuildServiceProvider();
        var hosted = ActivatorUtilities.CreateInstance<SettingsHostedService>(provider);
        await hosted.StartAsync(default);
        return (hosted, provider);
    }

    [Fact]
    public async Task SettingsOfEachOwnerSavedLoadBackInANewStore()
    {
        var events = new EventsSetting { IsCaptureWithEvent = true, Count = 3 };
        var time = new TimeSourceSetting { Id = 2, SelectedTimeSourceType = "Clock" };
        var data = new DataSourcesSetting();
        var (hosted, provider) = await StartAsync(events, time, data);
        data.Live.Add("udp:5000");
        events.ShowEventsBar = true; // saved on change
        Assert.Contains("udp:5000", System.IO.File.ReadAllText(SettingsFile.FullName));
        await hosted.StopAsync(default);
        provider.Dispose();

        var (events2, time2, data2) = (new EventsSetting(), new TimeSourceSetting { Id = 2 }, new DataSourcesSetting());
        var (_, provider2) = await StartAsync(events2, time2, data2);
        Assert.True(events2.IsCaptureWithEvent && events2.ShowEventsBar);
        Assert.Equal(3, events2.Count);
        Assert.Equal("Clock", time2.SelectedTimeSourceType);
        Assert.Equal(["udp:5000"], data2.Live);
        provider2.Dispose();
    }

    [Fact]
    public async Task LegacyValuesFileAndAutoValuesLoad()
    {
        var events = typeof(EventsSetting).AssemblyQualifiedName;
        var time = typeof(TimeSourceSetting).AssemblyQualifiedName;
        System.IO.File.WriteAllText(SettingsFile.FullName, $$"""
            {"$values":[{"$type":"{{time}}","Id":0,"SelectedTimeSourceType":"Gps"},
              {"$type":"{{events}}","Id":"Auto","IsCaptureWithEvent":"Auto","ShowEventsBar":true,"Count":"Auto"}]}
            """);
        var (eventsSetting, timeSetting) = (new EventsSetting { Count = 7, IsCaptureWithEvent = true }, new TimeSourceSetting());
        var (_, provider) = await StartAsync(eventsSetting, timeSetting);

        Assert.Equal("Gps", timeSetting.SelectedTimeSourceType);
        Assert.True(eventsSetting.ShowEventsBar);
        Assert.Equal(0, eventsSetting.Count);
        Assert.False(eventsSetting.IsCaptureWithEvent);
        provider.Dispose();
    }

    [Fact]
    public async Task MalformedFileIsDeletedAndTheProgramStartsWithDefaults()
    {
        System.IO.File.WriteAllText(SettingsFile.FullName, "[{not json");
        Assert.ThrowsAny<JsonException>(() => new JSONFileCRUD(SettingsFile).Load());
        Assert.False(SettingsFile.Exists);

        System.IO.File.WriteAllText(SettingsFile.FullName, "[{not json");
        var events = new EventsSetting { Count = 4 };
        var (_, provider) = await StartAsync(events);
        Assert.Equal(4, events.Count);
        Assert.False(SettingsFile.Exists);
        provider.Dispose();
    }

    [Fact]
    public void UnreadableEntryOrRootFailsTheLoadButKeepsTheFileAndTheGoodEntries()
    {
        var time = typeof(TimeSourceSetting).AssemblyQualifiedName;
        System.IO.File.WriteAllText(SettingsFile.FullName, $$"""
            [{"Type":"No.Such.Type","Data":{ } },{"Type":"{{time}}","Data":{"Id":1,"SelectedTimeSourceType":"Gps"} }]
            """);
        var crud = new JSONFileCRUD(SettingsFile);
        Assert.Contains("No.Such.Type", Assert.Throws<FileLoadException>(crud.Load).Message);
        Assert.Equal("Gps", crud.Read(new TimeSourceSetting { Id = 1 })!.SelectedTimeSourceType);
        Assert.True(SettingsFile.Exists);

        System.IO.File.WriteAllText(SettingsFile.FullName, """{"a":1}""");
        Assert.Throws<FileLoadException>(new JSONFileCRUD(SettingsFile).Load);
        Assert.True(SettingsFile.Exists);
    }
}
