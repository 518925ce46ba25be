/*
 * Shows error, information and warning toasts through a single Notifier that is built lazily. Each
 * Show call passes its work to the injected dispatcher, and the Notifier is created inside that
 * callback on first use. It therefore reads Application.Current's main window and dispatcher at
 * the first toast rather than at construction. The async overloads build a Toast, show its
 * ToString text synchronously and return an already completed task. Dispose releases the Notifier
 * if one was created.
 */
using System.Windows;
using SoldeNia.WPF.Infrastructure;
using SoldeNia.WPF.Shared.Dispatch;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Messages;
using ToastNotifications.Position;

namespace SoldeNia.WPF.Shared.Toasts;

public class ToasterService : IToasterService, IDisposable
{
    private readonly MessageOptions displayOptions;
    private readonly IUiDispatcher dispatcher;
    private bool disposed;

    private Notifier? notifier;

    public ToasterService(MessageOptions displayOptions, IUiDispatcher dispatcher)
    {
        this.displayOptions = displayOptions;
        this.dispatcher = dispatcher;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        notifier?.Dispose();

        disposed = true;
        GC.SuppressFinalize(this);
    }

    public void ShowError(string message)
    {
        dispatcher.Invoke(() => { GetNotifier().ShowError(message, displayOptions); });
    }

    public void ShowInformation(string message)
    {
        dispatcher.Invoke(() => { GetNotifier().ShowInformation(message, displayOptions); });
    }

    public void ShowWarning(string message)
    {
        dispatcher.Invoke(() => { GetNotifier().ShowWarning(message, displayOptions); });
    }

    public Task ErrorAsync(string title, string message, CancellationToken ct = default)
        => ErrorAsync(toast => { toast.Title = title; toast.Content = message; }, ct);

    public Task ErrorAsync(Action<Toast> configure, CancellationToken ct = default)
    {
        // The title and content set by the callback reach the user only through Toast.ToString,
        // shown in the error style.
        ShowError(Build(configure).ToString());
        return Task.CompletedTask;
    }

    public Task CompleteAsync(Action<Toast> configure, CancellationToken ct = default)
    {
        ShowInformation(Build(configure).ToString());
        return Task.CompletedTask;
    }

    private static Toast Build(Action<Toast> configure)
    {
        var toast = new Toast();
        configure(toast);
        return toast;
    }

    private Notifier GetNotifier()
    {
        // Toasts are placed 10 and 50 pixels from the main window's bottom-right corner. Each
        // toast lives 8 seconds, and at most 5 are shown together.
        return notifier ??= new Notifier(cfg =>
        {
            cfg.PositionProvider = new WindowPositionProvider(Application.Current.MainWindow, Corner.BottomRight, 10,
                50);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(8),
                MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;

            cfg.DisplayOptions.TopMost = true;
            cfg.DisplayOptions.Width = 400;
        });
    }
}
