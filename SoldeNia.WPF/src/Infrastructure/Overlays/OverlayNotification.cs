/*
 * Immutable tag/value pair; as a record it compares equal when both strings match.
 */
namespace SoldeNia.WPF.Infrastructure.Overlays;

public record OverlayNotification(string tag, string value);
