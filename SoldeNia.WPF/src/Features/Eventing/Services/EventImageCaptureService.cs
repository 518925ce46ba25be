/*
 * Turns capture requests into image captures. Each CaptureRequested event starts TakeImageAsync
 * with no cancellation token, and Dispose unsubscribes so the notifier no longer holds this
 * instance.
 */
using Microsoft.Extensions.Hosting;

namespace SoldeNia.WPF.Features.Eventing.Services;

// A hosted service only so that the host creates it at start: it subscribes in its constructor.
public sealed class EventImageCaptureService : IDisposable, IHostedService
{
	private readonly IEventCaptureNotifier eventCaptureNotifier;
	private readonly IImageCaptureService imageCaptureService;

	public EventImageCaptureService(IEventCaptureNotifier eventCaptureNotifier, IImageCaptureService imageCaptureService)
	{
		this.eventCaptureNotifier = eventCaptureNotifier;
		this.imageCaptureService = imageCaptureService;
		this.eventCaptureNotifier.CaptureRequested += OnCaptureRequested;
	}

	public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

	public void Dispose()
	{
		this.eventCaptureNotifier.CaptureRequested -= OnCaptureRequested;
	}

	/// <summary>
	/// The handler is async void because event handlers return void. The catch keeps an exception
	/// from escaping, where it would be rethrown on the synchronization context.
	/// </summary>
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
