/*
 * Builds a generic host with the application directory as the configuration base path, registers
 * the shared WPF services, the app services, the views, the navigation page provider and a hosted
 * licence check, then drives the host's lifetime from the application's startup and exit events.
 * The host starts after the base startup runs. On exit it is stopped and disposed, with
 * IsShuttingDown raised first.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SoldeNia.WPF.Infrastructure.Extensions;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.DependencyInjection;

namespace SoldeNia.ReviewStudio;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set only in OnExit, before the host stops, and never reset, so code running during shutdown
    /// can tell the application is closing.
    /// </summary>
    public static bool IsShuttingDown { get; private set; }

    // The .NET Generic Host provides dependency injection, configuration, logging, and other services.
    // https://docs.microsoft.com/dotnet/core/extensions/generic-host
    // https://docs.microsoft.com/dotnet/core/extensions/dependency-injection
    // https://docs.microsoft.com/dotnet/core/extensions/configuration
    // https://docs.microsoft.com/dotnet/core/extensions/logging
    private static readonly IHost host = Host
        .CreateDefaultBuilder()
        .ConfigureAppConfiguration(c => { c.SetBasePath(AppDomain.CurrentDomain.BaseDirectory); })
        .ConfigureServices((context, services) =>
        {
            _ = services.AddSoldeNiaWpf();

            _ = services.AddAppServices();
            _ = services.AddAppViews();
            _ = services.AddNavigationViewPageProvider();

            // run the license check in the background
            _ = services.AddHostedService<WPF.Infrastructure.Licensing.LicensingHostedService>();
        })
        .Build();

    /// <summary>
    /// Gets the services of the application's host.
    /// </summary>
    public static IServiceProvider Services { get; } = host.Services;

    /// <summary>
    /// Occurs when the application is loading.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // StartAsync also starts registered hosted services, so the licence check begins here
        // rather than at Build.
        await host.StartAsync();
        host.Services.GetRequiredService<MainWindow>().Show();
    }

    /// <summary>
    /// Occurs when the application is closing.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        // Raised before StopAsync so anything reacting to the stopping host already sees the flag.
        IsShuttingDown = true;
        await host.StopAsync();
        // Disposed only after StopAsync completes, and the base exit handling runs last.
        host.Dispose();
        base.OnExit(e);
    }
}
