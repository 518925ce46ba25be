/*
 * Shows a titled prompt and returns the entered text.
 */
namespace SoldeNia.WPF.Shared.Dialogs;

public interface IInputDialog
{
    string ShowDialog(string title, string message);
}
