/*
 * Lets code check whether the application is shutting down.
 */
namespace SoldeNia.WPF.Shared.Dispatch;

public interface IAppStateService
{
    bool IsShuttingDown();
}
