/*
 * Shows a modal text prompt owned by the application's main window and returns the typed text, or
 * null when it is cancelled.
 */
using SoldeNia.WPF.Shared.Dispatch;
using System.Windows;

namespace SoldeNia.WPF.Shared.Dialogs;

public class InputDialogService : IInputDialog
{
    private readonly IUiDispatcher dispatcher;

    public InputDialogService(IUiDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
    }

    public string ShowDialog(string title, string message)
    {
        string result = null;
        // The window is created inside the dispatcher call so it belongs to the UI thread, and
        // result is read after Invoke returns.
        dispatcher.Invoke(() =>
        {
            var dlg = new InputDialogWindow(Application.Current.MainWindow.Style)
            {
                Owner = Application.Current.MainWindow
            };
            dlg.SetMessage(title, message);

            if (dlg.ShowDialog() == true)
            {
                result = dlg.InputText;
            }
        });

        return result;
    }
}
