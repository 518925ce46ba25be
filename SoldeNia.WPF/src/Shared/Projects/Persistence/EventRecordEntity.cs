/*
 * Database row for one recorded event: category, event name, severity, UTC timestamp and data
 * text, plus an optional project plan item.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Shared.Projects.Persistence;

public sealed class EventRecordEntity
{
    public long Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public string EventName { get; set; } = string.Empty;
    public string? ProjectPlanItem { get; set; }
    public Severity Severity { get; set; }
    public DateTime TimestampUtc { get; set; }
}
