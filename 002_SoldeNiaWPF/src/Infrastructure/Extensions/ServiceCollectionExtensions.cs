/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Toasts;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // Version and update check: server address and product container from appsettings.json.
        services.AddSingleton(sp =>
        {
            var configuration = sp.GetRequiredService<IConfiguration>();
            return new UpdateService(configuration.GetRequiredSection("UpdateServer:Container").Value,
                sp.GetRequiredService<IVersionService>(), sp.GetRequiredService<IToasterService>(),
                new Uri(configuration["UpdateServer:BaseAddress"] ?? UpdateService.DefaultAddress));
        });

        // Project header overlay over the video stage: its toggle and the notifiers' last lines.
        services.AddSingleton<ProjectHeaderOverlayService>();
        services.AddSingleton<IProjectHeaderOverlayService>(sp => sp.GetRequiredService<ProjectHeaderOverlayService>());
        services.AddTransient<ShowProjectHeaderOverlayVM>();

        return services;
    }
}
