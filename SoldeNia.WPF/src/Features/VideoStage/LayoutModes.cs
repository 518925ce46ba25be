/*
 * Video stage layout choices. Default is the zero value.
 */
namespace SoldeNia.WPF.Features.VideoStage;

public enum LayoutModes
{
    Default,
    PriorityLeft,
    Custom,
    PriorityTop,
    HorizontalStrip
}
