/*
 * Tells the library whether the application is shutting down, from App.IsShuttingDown.
 */
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.ReviewStudio.Services;

public class AppStateService : IAppStateService
{
    public bool IsShuttingDown() => App.IsShuttingDown;
}
