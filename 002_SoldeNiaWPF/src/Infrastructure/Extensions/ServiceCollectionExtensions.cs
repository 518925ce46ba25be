/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Shared.Dialogs;
using SoldeNia.WPF.Shared.Media;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // Projects: the open project, its stores, the recent list, thumbnails, media repair and file dialogs.
        services.AddSingleton<IProjectStoresFactory, ProjectStoresFactory>();
        services.AddSingleton<IRecentProjectsService>(_ => new RecentProjectsService());
        services.AddSingleton<IProjectContext, ProjectContext>();
        services.AddSingleton<IProjectThumbnailService, ProjectThumbnailService>();
        services.AddSingleton<IVideoMetadataService, MFileMetaDataService>();
        services.AddSingleton<IProjectMediaRepairService, ProjectMediaRepairService>();
        services.AddSingleton<IFileDialogService, FileDialogService>();

        return services;
    }
}
