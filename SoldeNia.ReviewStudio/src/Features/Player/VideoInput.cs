/*
 * Base of the player's video inputs: Start begins playback once and Stop ends it; the derived
 * input says how. Disposing stops it.
 */
using SoldeNia.WPF.Features.VideoInputs;

namespace SoldeNia.ReviewStudio.Features.Player;

public abstract class VideoInput : IVideoInput
{
    public bool IsStarted { get; private set; }

    public void Start()
    {
        if (IsStarted) return;
        OnStart();
        IsStarted = true;
    }

    public void Stop()
    {
        if (!IsStarted) return;
        OnStop();
        IsStarted = false;
    }

    public virtual ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }

    protected abstract void OnStart();

    protected abstract void OnStop();
}
