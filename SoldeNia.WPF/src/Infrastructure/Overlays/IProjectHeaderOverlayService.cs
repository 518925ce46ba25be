/*
 * Exposes the command that toggles the project header overlay.
 */
using System.Windows.Input;

namespace SoldeNia.WPF.Infrastructure.Overlays;

public interface IProjectHeaderOverlayService
{
    ICommand ToggleProjectHeaderOverlayCommand { get; }
}
