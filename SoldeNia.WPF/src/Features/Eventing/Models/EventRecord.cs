/*
 * Describes one logged event: when it happened, its category, name, severity, free-text data and
 * an optional project plan item, plus a storage Id and a playback flag for the UI.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Features.Eventing.Models;

public partial class EventRecord : ObservableObject
{
    /// <summary>
    /// The source generator turns this field into a notifying IsPlaybackActive property, which
    /// PlaybackEventHighlighter sets and clears.
    /// </summary>
    [JsonIgnore]
    [ObservableProperty]
    private bool isPlaybackActive;

    public string Category { get; set; } = string.Empty;

    public string Data { get; set; } = string.Empty;

    public string EventName { get; set; } = string.Empty;

    public string ProjectPlanItem { get; set; } = string.Empty;

    public EventRecord(DateTimeOffset timestamp, string category, string eventName, Severity severity, string data)
    {
        Timestamp = timestamp;
        Category = category;
        EventName = eventName;
        Severity = severity;
        Data = data;
    }

    public EventRecord(DateTimeOffset timestamp, string category, string eventName, Severity severity, string data, string projectPlanItem)
         : this(timestamp, category, eventName, severity, data) => ProjectPlanItem = projectPlanItem;

    public long Id { get; set; }

    public Severity Severity { get; set; }

    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Writes timestamp, category, name, severity and data as one comma-separated line; Id and
    /// ProjectPlanItem are left out.
    /// </summary>
    public override string ToString() => $"{Timestamp},{Category},{EventName},{Severity},{Data}";
}
