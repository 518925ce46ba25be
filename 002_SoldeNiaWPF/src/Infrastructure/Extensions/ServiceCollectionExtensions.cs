/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // Reports: a new options view model for each report dialog, over the project open at that time
        services.AddTransient<Features.ReportGeneration.ReportsVM>();

        return services;
    }
}
