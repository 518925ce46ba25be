/*
 * Holds the current event. Setting a different instance, compared by reference, stores it and then
 * raises SelectedEventChanged with the new value, null included.
 */
using SoldeNia.WPF.Features.Eventing.Models;

namespace SoldeNia.WPF.Features.Eventing.Services;

public class EventSelectionService : IEventSelectionService
{
	public event EventHandler<EventRecord?>? SelectedEventChanged;
	private EventRecord? selectedEvent;
	public EventRecord? SelectedEvent
	{
		get
		{
			return this.selectedEvent;
		}
		set
		{
			if (!ReferenceEquals(this.selectedEvent, value))
			{
				this.selectedEvent = value;
				this.SelectedEventChanged?.Invoke(this, this.selectedEvent);
			}
		}
	}
}
