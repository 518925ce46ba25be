/*
 * Registers the app's own services and its views: the main window as a singleton, so every
 * resolve returns the same window instance, and the pages that navigation resolves.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.ReviewStudio.Features.MSAL;
using SoldeNia.ReviewStudio.Services;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dispatch;
using Wpf.Ui;

namespace SoldeNia.ReviewStudio;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAppServices(this IServiceCollection services)
    {
        _ = services.AddSingleton<INavigationService, NavigationService>();
        _ = services.AddSingleton<IVersionService, Features.Version.VersionService>();
        _ = services.AddSingleton<SignInService>();
        _ = services.AddSingleton<IAppStateService, AppStateService>();
        return services;
    }

    public static IServiceCollection AddAppViews(this IServiceCollection services)
    {
        _ = services.AddSingleton<MainWindow>();
        return services;
    }
}
