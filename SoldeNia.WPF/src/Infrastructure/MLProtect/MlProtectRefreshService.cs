/*
 * Hosted background service that runs the static license initialization once when the host starts
 * and then once per interval until shutdown. It logs each success or failure.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.MLProtect;

public sealed class MlProtectRefreshService : BackgroundService
{
    /// <summary>
    /// The first periodic refresh happens one interval after the startup call.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    private readonly ILogger<MlProtectRefreshService> logger;

    public MlProtectRefreshService(ILogger<MlProtectRefreshService> logger)
    {
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Initialize once on startup and then refresh periodically to keep license active.
        TryInitialize();

        using var timer = new PeriodicTimer(RefreshInterval);
        // Cancelling stoppingToken makes WaitForNextTickAsync throw OperationCanceledException.
        // The bare catch swallows it, so shutdown ends the loop without an error.
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                TryInitialize();
            }
        }
        catch
        {
        }
    }

    private void TryInitialize()
    {
        try
        {
            MLProtect.IntializeProtection();
            logger.LogInformation("MLProtect protection initialized/refreshed.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MLProtect initialization failed.");
        }
    }
}
