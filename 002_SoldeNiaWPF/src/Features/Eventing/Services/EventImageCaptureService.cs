namespace SoldeNia.WPF.Features.Eventing.Services;

public sealed class EventImageCaptureService : IDisposable
{
	private readonly IEventCaptureNotifier eventCaptureNotifier;
	private readonly IImageCaptureService imageCaptureService;

	public EventImageCaptureService(IEventCaptureNotifier eventCaptureNotifier, IImageCaptureService imageCaptureService)
	{
		this.eventCaptureNotifier = eventCaptureNotifier;
		this.imageCaptureService = imageCaptureService;
		this.eventCaptureNotifier.CaptureRequested += OnCaptureRequested;
	}

	public void Dispose()
	{
		this.eventCaptureNotifier.CaptureRequested -= OnCaptureRequested;
	}

	private async void OnCaptureRequested(object? sender, EventArgs e)
	{
		try
		{
			await this.imageCaptureService.TakeImageAsync(default);
		}
		catch (Exception)
		{
		}
	}
}
