/*
 * Relays capture requests: RequestCapture raises CaptureRequested synchronously for every
 * subscriber.
 */
namespace SoldeNia.WPF.Features.Eventing.Services;

public sealed class EventCaptureNotifier : IEventCaptureNotifier
{
	public event EventHandler? CaptureRequested;

	public void RequestCapture()
	{
		this.CaptureRequested?.Invoke(this, EventArgs.Empty);
	}
}
