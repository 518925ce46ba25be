/*
 * Publishes name/value maps to overlays and keeps the last one, which may be null.
 */
namespace SoldeNia.WPF.Infrastructure.Overlays;

public interface IOverlayNotifier
{
    public event EventHandler<Dictionary<string, string>> Notify;

    public Dictionary<string, string>? LastNotification { get; }
}
