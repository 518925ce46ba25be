/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Shared.Graphics;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // Inspection events: log, classify, define, filter, list and capture. EventImageCaptureService
        // is also a hosted service so that the host creates it at start (it subscribes in its constructor).
        services.AddSingleton<EventsService>();
        services.AddSingleton<IEventCaptureNotifier, EventCaptureNotifier>();
        services.AddSingleton<IEventSelectionService, EventSelectionService>();
        services.AddSingleton<IPlaybackEventHighlighter, PlaybackEventHighlighter>();
        services.AddSingleton<IconProvider>();
        services.AddSingleton<EventsVM>();
        services.AddSingleton<EventImageCaptureService>();
        services.AddHostedService(sp => sp.GetRequiredService<EventImageCaptureService>());

        return services;
    }
}
