/*
 * Exposes a mixer source's URI as a string.
 */
namespace SoldeNia.WPF.Features.VideoInputs.MediaLooks;

public interface IMediaLooksMixerSource
{
    string MixerSourceUri { get; }
}
