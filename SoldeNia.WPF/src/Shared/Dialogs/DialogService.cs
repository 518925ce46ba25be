/*
 * IDialogService over WPF message boxes and InputDialogWindow, shown on the UI thread: ShowDialog
 * is owned by the main window, the application's button sets map to the nearest WPF set, and a
 * received notification is shown as a message box. DialogService<T> also keeps the last
 * notification of type T as its Information.
 */
using System.Windows;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Shared.Dialogs;

public class DialogService(IDispatcher dispatcher) : IDialogService
{
    public MessageBoxResult Show(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK)
        => dispatcher.Invoke(() => MessageBox.Show(message, title, buttons));

    public MessageBoxResult Show(string message, string title, SoldeNiaMessageBoxButtons buttons)
        => Show(message, title, ToWpf(buttons));

    public MessageBoxResult ShowDialog(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK)
        => dispatcher.Invoke(() => Application.Current?.MainWindow is { } owner
            ? MessageBox.Show(owner, message, title, buttons)
            : MessageBox.Show(message, title, buttons));

    public MessageBoxResult ShowDialog(string message, string title, SoldeNiaMessageBoxButtons buttons)
        => ShowDialog(message, title, ToWpf(buttons));

    // The input window has its own OK and Cancel buttons; OK gives the typed text.
    public MessageBoxResult ShowTextInputDialog(out string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK)
    {
        string? text = null;
        dispatcher.Invoke(() =>
        {
            var owner = Application.Current?.MainWindow;
            var dlg = new InputDialogWindow(owner?.Style!) { Owner = owner };
            dlg.SetMessage(title, string.Empty);
            if (dlg.ShowDialog() == true)
                text = dlg.InputText;
        });
        message = text ?? string.Empty;
        return text is null ? MessageBoxResult.Cancel : MessageBoxResult.OK;
    }

    public virtual void ReceiveNotification(object sender, NotifyEventArgs e)
        => Show(e.Message, e.MessageType.ToString());

    // Yes/No/Later and Yes/No/Don't show again have no WPF set: Cancel stands for the third button.
    private static MessageBoxButton ToWpf(SoldeNiaMessageBoxButtons buttons) => buttons switch
    {
        SoldeNiaMessageBoxButtons.Ok => MessageBoxButton.OK,
        SoldeNiaMessageBoxButtons.OkCancel => MessageBoxButton.OKCancel,
        SoldeNiaMessageBoxButtons.YesNo => MessageBoxButton.YesNo,
        _ => MessageBoxButton.YesNoCancel
    };
}

public class DialogService<T>(IDispatcher dispatcher) : DialogService(dispatcher), IDialogService<T>
{
    public T Information { get; private set; } = default!;

    public override void ReceiveNotification(object sender, NotifyEventArgs e)
    {
        if (e.Notification is T information)
            Information = information;
        base.ReceiveNotification(sender, e);
    }
}
