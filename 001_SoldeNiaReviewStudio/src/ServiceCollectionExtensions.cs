/*
 * Registers the main window as a singleton, so every resolve returns the same window instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SoldeNia.ReviewStudio;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAppViews(this IServiceCollection services)
    {
        _ = services.AddSingleton<MainWindow>();
        return services;
    }
}
