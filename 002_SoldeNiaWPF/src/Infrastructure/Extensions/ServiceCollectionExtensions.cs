/*
 * Registers the library's services with Microsoft dependency injection: the project context and
 * its stores, the dialogs, toasts and dispatchers, and each feature's services.
 */
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSoldeNiaWpf(this IServiceCollection services)
    {
        // Data sources: the relay every source feeds, the dispatcher, and the source list by id.
        services.AddSingleton<IDispatcher>(_ => new WpfDispatcher(System.Windows.Application.Current.Dispatcher));
        services.AddSingleton<DataRelayService>();
        services.AddSingleton<IContainer<ISenderReceiver<CommunicationData>>>(sp => sp.GetRequiredService<DataRelayService>());
        services.AddSingleton<Func<int, DataIOCollectionVM>>(sp => id => new DataIOCollectionVM(
            sp.GetRequiredService<IContainer<ISenderReceiver<CommunicationData>>>(), id, sp.GetRequiredService<IDispatcher>()));

        return services;
    }
}
