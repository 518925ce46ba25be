/*
 * View model that passes the overlay service's toggle command through unchanged. A view binding to
 * it uses the same command instance as the service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace SoldeNia.WPF.Infrastructure.Overlays;

public class ShowProjectHeaderOverlayVM : ObservableObject
{
    public ShowProjectHeaderOverlayVM(IProjectHeaderOverlayService overlayService)
    {
        this.ToggleProjectHeaderOverlayCommand = overlayService.ToggleProjectHeaderOverlayCommand;
    }

    public ICommand ToggleProjectHeaderOverlayCommand { get; }
}
