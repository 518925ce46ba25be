/*
 * Creates an IVideoInput for a given VideoInputKind.
 */
using SoldeNia.WPF.Features.VideoInputs.MediaLooks;

namespace SoldeNia.WPF.Features.VideoInputs;

public interface IVideoInputFactory
{
    IVideoInput Create(VideoInputKind kind);
}
