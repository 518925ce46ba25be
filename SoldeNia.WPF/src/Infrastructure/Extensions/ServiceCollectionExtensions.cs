/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.Toasts;
using System.IO;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Media;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;
using SoldeNia.WPF.Features.Eventing.Interfaces;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.DataDefinition;
using SoldeNia.WPF.Features.DataLogging;
using SoldeNia.WPF.Infrastructure.Logging;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Notifications;
using SoldeNia.WPF.Shared.TimeSource;
using SoldeNia.WPF.Shared.Graphics;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.Onvif;
using SoldeNia.WPF.Features.VideoInputs;
using SoldeNia.WPF.Features.VideoInputs.MediaLooks;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // The UI dispatcher, toasts and the text input dialog.
        services.AddSingleton<IUiDispatcher>(_ => new WpfUiDispatcher(System.Windows.Application.Current.Dispatcher));
        services.AddSingleton(new ToastNotifications.Core.MessageOptions { FreezeOnMouseEnter = true });
        services.AddSingleton<IToasterService, ToasterService>();
        services.AddSingleton<IInputDialog, InputDialogService>();
        // MediaLooks licences, refreshed in the background.
        services.AddHostedService<MLProtect.MlProtectRefreshService>();
        // Settings that persist: one JSON file in the per-user folder; each owner is added as
        // ISetting (services.AddSingleton<ISetting>(sp => sp.GetRequiredService<Owner>())) and is
        // loaded at start and saved on change by SettingsHostedService.
        services.AddSingleton(_ => new JSONFileCRUD(new FileInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldeNia", "ReviewStudio", "settings.json"))));
        services.AddSingleton<IFileCRUD>(sp => sp.GetRequiredService<JSONFileCRUD>());
        services.AddSingleton<ICRUD>(sp => sp.GetRequiredService<JSONFileCRUD>());
        services.AddSingleton(sp => new SettingsService(sp.GetRequiredService<ICRUD>()));
        services.AddHostedService<SettingsHostedService>();
        // Projects: the open project, its stores, the recent list, thumbnails, media repair and file dialogs.
        services.AddSingleton<IProjectStoresFactory, ProjectStoresFactory>();
        services.AddSingleton<IRecentProjectsService>(_ => new RecentProjectsService());
        services.AddSingleton<IProjectContext, ProjectContext>();
        services.AddSingleton<IProjectThumbnailService, ProjectThumbnailService>();
        services.AddSingleton<IThumbnailService>(_ => new Shared.Medialooks.MedialooksThumbnailService());
        services.AddSingleton<IVideoMetadataService, MFileMetaDataService>();
        services.AddSingleton<IProjectMediaRepairService, ProjectMediaRepairService>();
        services.AddSingleton<IFileDialogService, FileDialogService>();
        // Data sources: the relay every source feeds, the dispatcher, and the source list by id.
        services.AddSingleton<IDispatcher>(_ => new WpfDispatcher(System.Windows.Application.Current.Dispatcher));
        services.AddSingleton<DataRelayService>();
        services.AddSingleton<IContainer<ISenderReceiver<CommunicationData>>>(sp => sp.GetRequiredService<DataRelayService>());
        services.AddSingleton<Func<int, DataIOCollectionVM>>(sp => id => new DataIOCollectionVM(
            sp.GetRequiredService<IContainer<ISenderReceiver<CommunicationData>>>(), id, sp.GetRequiredService<IDispatcher>()));
        // Inspection events: log, classify, define, filter, list and capture. EventImageCaptureService
        // is also a hosted service so that the host creates it at start (it subscribes in its constructor).
        // EventsVM is registered by the program: naming it here would load WPF wherever this method runs.
        services.AddSingleton<EventsService>();
        services.AddSingleton<IEventCaptureNotifier, EventCaptureNotifier>();
        services.AddSingleton<IEventSelectionService, EventSelectionService>();
        services.AddSingleton<IPlaybackEventHighlighter, PlaybackEventHighlighter>();
        services.AddSingleton<IconProvider>();
        services.AddSingleton<EventImageCaptureService>();
        services.AddHostedService(sp => sp.GetRequiredService<EventImageCaptureService>());
        // Reports: a new options view model for each report dialog, over the project open at that time
        services.AddTransient<Features.ReportGeneration.ReportsVM>();
        // Inspection directory and recording state: one object serves both interfaces.
        services.AddSingleton<InspectionDirectoryService>();
        services.AddSingleton<IInspectionDirectoryService>(sp => sp.GetRequiredService<InspectionDirectoryService>());
        services.AddSingleton<IRecorder>(sp => sp.GetRequiredService<InspectionDirectoryService>());
        // Defined data, data logging and time sources: definitions from datadefinitions.json define
        // the relayed lines; while recording they are logged to datalog.csv in the inspection
        // directory and to the project; the clock is the PC's or the data's, as the setting chooses.
        services.AddSingleton<IDataDefinitionProvider, FileDataDefinitionProvider>();
        services.AddSingleton<DataDefiningService>();
        services.AddSingleton<DefinedDataRepo>();
        services.AddSingleton<IDefinedDataRepo>(sp => sp.GetRequiredService<DefinedDataRepo>());
        services.AddSingleton<IDataDefinitionParsingService>(sp => sp.GetRequiredService<DefinedDataRepo>());
        services.AddSingleton<HistoricalDataService>();
        services.AddSingleton<PCTimeSource>();
        services.AddSingleton(sp => new DataTimeSource(sp.GetRequiredService<IDataDefinitionParsingService>()));
        services.AddSingleton(sp => new CompositeTimeSource(sp.GetRequiredService<PCTimeSource>(), sp.GetRequiredService<DataTimeSource>()));
        services.AddSingleton<ITimeSourceService>(sp => sp.GetRequiredService<CompositeTimeSource>());
        services.AddSingleton(sp => new TimeSourceVM(sp.GetRequiredService<CompositeTimeSource>()));
        services.AddSingleton<ISetting>(sp => sp.GetRequiredService<TimeSourceVM>());
        services.AddSingleton<INotifier>(sp => sp.GetRequiredService<DataRelayService>());
        services.AddSingleton<ILogger>(_ => new FileLogger(new FileInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldeNia", "ReviewStudio", "log.csv"))));
        services.AddSingleton<DataLoggingService>();
        services.AddSingleton(sp => new DataLogger(sp.GetRequiredService<IRecorder>(),
            () => sp.GetRequiredService<InspectionDirectoryService>().CurrentDirectory?.FullName, sp.GetRequiredService<DataLoggingService>()));
        services.AddSingleton<InspectionDataLoggingService>();
        services.AddHostedService<DataLoggingHostedService>();
        // Project plan: message boxes and text input, and the plan's folder tree view model.
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton(typeof(IDialogService<>), typeof(DialogService<>));
        // The plan's label of its selected folder is the plan item of the events logged next.
        services.AddSingleton(sp =>
        {
            var plan = ActivatorUtilities.CreateInstance<ProjectPlanVM>(sp);
            var events = sp.GetRequiredService<EventsService>();
            plan.Notify += (_, notification) => events.ProjectPlanItem = notification["${ProjectPlanItem}"];
            return plan;
        });

        // Project header overlay over the video stage: its toggle and the notifiers' last lines.
        // The overlay shows the open project's details and the plan item: made anew for each player page.
        services.AddSingleton<IOverlayNotifier>(sp => sp.GetRequiredService<ProjectPlanVM>());
        services.AddTransient<IOverlayNotifier>(sp => sp.GetRequiredService<IProjectContext>().Project.ProjectDetails);
        services.AddTransient<ProjectHeaderOverlayService>();
        services.AddTransient<IProjectHeaderOverlayService>(sp => sp.GetRequiredService<ProjectHeaderOverlayService>());
        services.AddTransient<ShowProjectHeaderOverlayVM>();

        // Live video inputs in a stage tile: cameras found by multicast DNS (looked for once at start)
        // in the registry, and the factory opening cameras and capture cards through MediaLooks.
        services.AddSingleton<IOnvifCameraRegistry, OnvifCameraRegistry>();
        services.AddSingleton<IZeroConfDetector, ZeroConfDetector>();
        services.AddSingleton<OnvifCameraDiscovery>();
        services.AddHostedService(sp => sp.GetRequiredService<OnvifCameraDiscovery>());
        services.AddSingleton<IMediaLooksVideoInputService, MediaLooksVideoInputService>();
        services.AddSingleton<IVideoInputFactory, VideoInputFactory>();

        return services;
    }
}
