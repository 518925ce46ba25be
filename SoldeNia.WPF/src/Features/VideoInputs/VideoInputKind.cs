/*
 * Video source kinds. None is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Features.VideoInputs;

public enum VideoInputKind
{
    None,
    Rayfin,
    IpCamera,
    CaptureCard,
}
