/*
 * File dialogs. Save returns success along with the chosen path and defaults to an Excel file.
 * Open returns either one path or several; the project and events file dialogs return null when cancelled.
 */
namespace SoldeNia.WPF.Shared.Dialogs;

public interface IFileDialogService
{
    bool SaveFileDialog(out string path, string title = "Save File", string defaultFilename = "Project Log", string filter = "Excel files (*.xlsx)|*.xlsx", string defaultExtension = ".xlsx");

    string OpenFileDialog(string title = "Open Files", string filter = "All files (*.*)|*.*");
    string[] OpenFilesDialog(string title = "Open File", string filter = "All files (*.*)|*.*");

    Task<string?> OpenProjectFileAsync();
    Task<string?> OpenEventsFileAsync();
}
