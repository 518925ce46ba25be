/*
 * Registers the app's own services and its views: the main window as a singleton, so every
 * resolve returns the same window instance, the pages that navigation resolves and the view
 * models that hold WPF types.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.ReviewStudio.Features.MSAL;
using SoldeNia.ReviewStudio.Features.Player;
using SoldeNia.ReviewStudio.Features.Project;
using SoldeNia.ReviewStudio.Features.ProjectDetails;
using SoldeNia.ReviewStudio.Services;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Toasts;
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
        // Update check for this product's container; the server address comes from appsettings.json.
        _ = services.AddSingleton(sp => new UpdateService(SKUService.Container, sp.GetRequiredService<IVersionService>(),
            sp.GetRequiredService<IToasterService>(),
            new Uri(sp.GetRequiredService<IConfiguration>()["UpdateServer:BaseAddress"] ?? UpdateService.DefaultAddress)));
        // Licence check over CodeMeter for this product's codes, run at start by LicensingHostedService.
        _ = services.AddSingleton(_ => new LicenseService(true, SKUService.CodemeterProductCode));
        // Player: the playback clock, capture state, image capture, the video time source and the page.
        _ = services.AddSingleton<PlayerVM>();
        _ = services.AddSingleton<IVideoPlaybackClock>(sp => sp.GetRequiredService<PlayerVM>());
        _ = services.AddSingleton<IPlayerCaptureState, PlayerCaptureState>();
        _ = services.AddSingleton<VideoTimeSourceService>();
        _ = services.AddSingleton<IImageCaptureService>(sp => new PlayerImageCaptureService(
            sp.GetRequiredService<IPlayerCaptureState>(), sp.GetRequiredService<IProjectContext>(),
            sp.GetRequiredService<VideoTimeSourceService>()));
        // The project's data log replayed at the playback time, a source of the data relay from the start.
        _ = services.AddSingleton<RecordedDataSender>();
        _ = services.AddHostedService<RecordedDataHostedService>();
        // The data sources are a settings owner, loaded at start by the settings service.
        _ = services.AddSingleton(sp => sp.GetRequiredService<Func<int, DataIOCollectionVM>>()(0));
        _ = services.AddSingleton<ISetting>(sp => sp.GetRequiredService<DataIOCollectionVM>());
        return services;
    }

    public static IServiceCollection AddAppViews(this IServiceCollection services)
    {
        _ = services.AddSingleton<MainWindow>();
        // The events view model, shown on the player, logs events at the playback time; it is a
        // settings owner, loaded at start by the settings service.
        _ = services.AddSingleton(sp => ActivatorUtilities.CreateInstance<EventsVM>(sp, sp.GetRequiredService<VideoTimeSourceService>()));
        _ = services.AddSingleton<ISetting>(sp => sp.GetRequiredService<EventsVM>());
        _ = services.AddTransient<ProjectPage>();
        // The details page reads the open project when it is made.
        _ = services.AddTransient<ProjectDetailsPage>();
        _ = services.AddTransient<PlayerPage>();
        return services;
    }
}
