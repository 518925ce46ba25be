/*
 * Finds cameras asynchronously through zero-configuration discovery.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IZeroConfDetector
{
    Task<IEnumerable<CameraInfo>> GetCamerasAsync();
}
