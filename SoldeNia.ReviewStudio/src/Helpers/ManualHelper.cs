/*
 * Opens the user manual that ships beside the program with the system's default program.
 */
using SoldeNia.ReviewStudio.Services;
using SoldeNia.WPF.Shared.Helpers;
using System.IO;

namespace SoldeNia.ReviewStudio.Helpers;

public static class ManualHelper
{
    public static void OpenManual()
        => SystemCommandHelper.OpenWithDefaultProgram(new FileInfo(Path.Combine(AppContext.BaseDirectory, SKUService.ManualFilename)));
}
