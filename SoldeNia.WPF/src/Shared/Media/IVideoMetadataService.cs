/*
 * Reads a video's duration asynchronously. The result may be null.
 */
namespace SoldeNia.WPF.Shared.Media;

public interface IVideoMetadataService
{
    Task<TimeSpan?> GetDurationAsync(string videoPath, CancellationToken cancellationToken = default);
}
