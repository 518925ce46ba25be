/*
 * Shared list of discovered ONVIF cameras with a discovery flag. Upsert adds or replaces one
 * camera, and separate events report list and discovery changes.
 */
namespace SoldeNia.WPF.Features.Onvif;

public interface IOnvifCameraRegistry
{
    event EventHandler CamerasChanged;
    event EventHandler DiscoveryStateChanged;
    IReadOnlyList<OnvifCamera> Cameras { get; }
    bool IsDiscoveryInProgress { get; }

    void Clear();
    void Upsert(OnvifCamera camera);
    void SetDiscoveryInProgress(bool isInProgress);
}
