/*
 * Shows or hides the project header overlay over the video stage; its lines are the last
 * notification of each overlay notifier (client, vessel, project plan item...), kept up to date.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SoldeNia.WPF.Infrastructure.Overlays;

public class ProjectHeaderOverlayService : ObservableObject, IProjectHeaderOverlayService
{
    private readonly IOverlayNotifier[] notifiers;
    private bool isVisible;

    public ProjectHeaderOverlayService(IEnumerable<IOverlayNotifier> notifiers)
    {
        this.notifiers = notifiers.ToArray();
        foreach (var notifier in this.notifiers)
        {
            notifier.Notify += (_, _) => this.Refresh();
        }

        this.ToggleProjectHeaderOverlayCommand = new RelayCommand(() => this.IsVisible = !this.IsVisible);
        this.Refresh();
    }

    public ICommand ToggleProjectHeaderOverlayCommand { get; }

    public bool IsVisible
    {
        get => this.isVisible;
        set => this.SetProperty(ref this.isVisible, value);
    }

    public ObservableCollection<OverlayNotification> Lines { get; } = [];

    private void Refresh()
    {
        this.Lines.Clear();
        foreach (var (tag, value) in this.notifiers.SelectMany(n => n.LastNotification ?? []).Where(p => !string.IsNullOrEmpty(p.Value)))
        {
            this.Lines.Add(new OverlayNotification(tag, value));
        }
    }
}
