/*
 * Hands files and links to the programs that the system opens them with, and gives an assembly's
 * build time (the time its file was written by the build).
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SoldeNia.WPF.Shared.Helpers;

public static class SystemCommandHelper
{
    public static void OpenWithDefaultProgram(FileInfo file)
        => Process.Start(new ProcessStartInfo(file.FullName) { UseShellExecute = true });

    public static void OpenUrlInBrowser(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static DateTime GetLinkerTime(Assembly? assembly)
        => File.GetLastWriteTime((assembly ?? typeof(SystemCommandHelper).Assembly).Location);
}
