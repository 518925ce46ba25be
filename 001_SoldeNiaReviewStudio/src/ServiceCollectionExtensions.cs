/*
 * Registers the app's own services and its views: the main window as a singleton, so every
 * resolve returns the same window instance, and the pages that navigation resolves.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.ReviewStudio.Features.MSAL;
using SoldeNia.ReviewStudio.Features.Project;
using SoldeNia.ReviewStudio.Features.ProjectDetails;
using SoldeNia.ReviewStudio.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Abstractions;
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
        // The start page disposes its view model when it unloads, so each visit gets a new one.
        _ = services.AddTransient<ProjectVM>();
        // The events and the data sources are settings owners, loaded at start by the settings service.
        _ = services.AddSingleton<EventsVM>();
        _ = services.AddSingleton<ISetting>(sp => sp.GetRequiredService<EventsVM>());
        _ = services.AddSingleton(sp => sp.GetRequiredService<Func<int, DataIOCollectionVM>>()(0));
        _ = services.AddSingleton<ISetting>(sp => sp.GetRequiredService<DataIOCollectionVM>());
        return services;
    }

    public static IServiceCollection AddAppViews(this IServiceCollection services)
    {
        _ = services.AddSingleton<MainWindow>();
        _ = services.AddTransient<ProjectPage>();
        // The details page reads the open project when it is made.
        _ = services.AddTransient<ProjectDetailsPage>();
        return services;
    }
}
