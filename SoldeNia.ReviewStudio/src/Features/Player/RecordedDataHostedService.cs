/*
 * Adds the recorded data (the project's data log replayed at the player clock's recorded time) to
 * the data relay when the host starts, so that events logged during playback take its values.
 */
using Microsoft.Extensions.Hosting;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.ReviewStudio.Features.Player;

public sealed class RecordedDataHostedService(RecordedDataSender recordedData, IContainer<ISenderReceiver<CommunicationData>> relay) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        relay.Add(recordedData);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
