/*
 * Holds the selected event record, which may be null, and raises a change event carrying an
 * EventRecord or null.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services;

public interface IEventSelectionService
{
    event EventHandler<EventRecord?> SelectedEventChanged;

    EventRecord? SelectedEvent { get; set; }
}
