/*
 * Runs the licence check off the UI thread when the host starts: the LicenseService singleton
 * reads the licences as it is made, then publishes its status through StatusChanged.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SoldeNia.WPF.Infrastructure.Licensing;

public sealed class LicensingHostedService(IServiceProvider services) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _ = Task.Run(() => services.GetRequiredService<LicenseService>(), cancellationToken);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
