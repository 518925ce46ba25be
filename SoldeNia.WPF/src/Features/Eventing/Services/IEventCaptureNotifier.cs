/*
 * Separates a capture request from its handler: RequestCapture is paired with the CaptureRequested
 * event.
 */
namespace SoldeNia.WPF.Features.Eventing.Services;

public interface IEventCaptureNotifier
{
    event EventHandler CaptureRequested;

    void RequestCapture();
}
