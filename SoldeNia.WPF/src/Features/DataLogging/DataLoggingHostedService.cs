/*
 * Builds the data loggers when the host starts, so that they follow the relay and the recording
 * state from the first line; nothing else asks for them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SoldeNia.WPF.Features.DataLogging;

public class DataLoggingHostedService(IServiceProvider services) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        services.GetRequiredService<DataLogger>();
        services.GetRequiredService<InspectionDataLoggingService>();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
