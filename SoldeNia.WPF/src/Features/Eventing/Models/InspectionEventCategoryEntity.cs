/*
 * Storage form of an event category: an id, an icon name, a display name and the event entities
 * that belong to it.
 */
using System.Collections.Generic;

namespace SoldeNia.WPF.Features.Eventing.Models;

public sealed class InspectionEventCategoryEntity
{
    public long Id { get; set; }

    public string Icon { get; set; } = string.Empty;

    public List<InspectionEventEntity> InspectionEvents { get; set; } = new();

    public string Name { get; set; } = string.Empty;
}
