/*
 * Takes a still image asynchronously, with optional cancellation.
 */
namespace SoldeNia.WPF.Features.Eventing.Services;

public interface IImageCaptureService
{
    Task TakeImageAsync(CancellationToken cancellationToken = default);
}
