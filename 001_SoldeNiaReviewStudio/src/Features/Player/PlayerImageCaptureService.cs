/*
 * Implements IImageCaptureService over three held dependencies: the per-channel capture state, the
 * current project context and the shared time source.
 */
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;

namespace SoldeNia.ReviewStudio.Features.Player;

public class PlayerImageCaptureService : IImageCaptureService
{
    private readonly IPlayerCaptureState captureState;
    private readonly IProjectContext projectContext;
    private readonly ITimeSourceService timeSourceService;
}
