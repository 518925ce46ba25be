/*
 * Helpers of the licence tool: the clipboard, folder and file pickers, and running a command line
 * to read its output.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace FendeTix;

public static class Static
{
    public static void CopyTextToClipboard(string text)
    {
        Clipboard.SetText(text);
    }

    public static void CopyFileToClipboard(string path)
    {
        Clipboard.SetFileDropList(new StringCollection { path });
    }

    /// <summary>Returns the folder chosen, or an empty string when the user cancels.</summary>
    public static string SelectFolder(string initialDirectory)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = initialDirectory };
        return dialog.ShowDialog() == true ? dialog.FolderName : string.Empty;
    }

    /// <summary>Returns the file chosen among those with the extension, or an empty string when the user cancels.</summary>
    public static string SelectFile(string initialDirectory, string extension)
    {
        var dialog = new OpenFileDialog { InitialDirectory = initialDirectory, Filter = $"{extension} (*.{extension})|*.{extension}" };
        return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
    }

    /// <summary>Runs the command line through the command interpreter and returns what it wrote, output then errors.</summary>
    public static string ExecuteCommand(string cmd)
    {
        var startInfo = new ProcessStartInfo("cmd.exe", "/S /C \"" + cmd + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process process = Process.Start(startInfo);
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + errors.Result;
    }
}
