/*
 * Wraps the Win32 save and open file dialogs, each shown modally, and reports cancellation without
 * exceptions. The save method returns false with an empty path, and the open methods return an
 * empty string or an empty array (null from the project and events file dialogs).
 */
using Microsoft.Win32;

namespace SoldeNia.WPF.Shared.Dialogs;

public sealed class FileDialogService : IFileDialogService
{
    public bool SaveFileDialog(out string path,
        string title = "Save File",
        string defaultFilename = "Project Log",
        string filter = "Excel files (*.xlsx)|*.xlsx",
        string defaultExtension = ".xlsx")
    {
        path = string.Empty;
        // AddExtension appends DefaultExt when the typed name has none, so the default name
        // Project Log is saved as Project Log.xlsx.
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = defaultFilename,
            Filter = filter,
            DefaultExt = defaultExtension,
            AddExtension = true
        };
        // Only a true result counts as success; false or null leaves path empty.
        bool? result = dialog.ShowDialog();

        if (result == true)
            path = dialog.FileName;
        return result == true;
    }

    public string OpenFileDialog(string title = "Open File", string filter = "All files (*.*)|*.*")
    {
        var dialog = new OpenFileDialog()
        {
            Multiselect = false,
            Filter = filter,
            Title = title
        };
        if (dialog.ShowDialog() != true)
            return string.Empty;

        return dialog.FileName;
    }

    public Task<string?> OpenProjectFileAsync()
        => Task.FromResult(NullIfEmpty(OpenFileDialog("Open Project", "Review Studio project (*.sproj)|*.sproj")));

    public Task<string?> OpenEventsFileAsync()
        => Task.FromResult(NullIfEmpty(OpenFileDialog("Open Events File")));

    private static string? NullIfEmpty(string path)
        => string.IsNullOrEmpty(path) ? null : path;

    public string[] OpenFilesDialog(string title = "Open File", string filter = "All files (*.*)|*.*")
    {
        var dialog = new OpenFileDialog()
        {
            Multiselect = true,
            Filter = filter,
            Title = title
        };
        if (dialog.ShowDialog() != true)
            return [];

        return dialog.FileNames;
    }
}
