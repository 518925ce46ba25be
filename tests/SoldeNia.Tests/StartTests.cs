/*
 * Review Studio's start: the host is built as App.cs builds it, with inline dispatchers in place of
 * the WPF ones and without the views (WPF types, which don't load here), and the main window's
 * services and the pages' view models resolve.
 */
using Microsoft;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SoldeNia.ReviewStudio;
using SoldeNia.ReviewStudio.Features.MSAL;
using SoldeNia.ReviewStudio.Features.Player;
using SoldeNia.ReviewStudio.Features.Project;
using SoldeNia.WPF.Features.Eventing.ViewModels;
using SoldeNia.WPF.Features.ReportGeneration;
using SoldeNia.WPF.Infrastructure.Extensions;
using SoldeNia.WPF.Infrastructure.Licensing;
using SoldeNia.WPF.Infrastructure.Versioning;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.EventLogs;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.TimeSource;
using Wpf.Ui;
using Wpf.Ui.DependencyInjection;

namespace SoldeNia.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task TheHostResolvesTheMainWindowsServicesAndThePagesViewModels()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.SetBasePath(AppContext.BaseDirectory))
            .ConfigureServices(services =>
            {
                services.AddSoldeNiaWpf().AddAppServices().AddNavigationViewPageProvider();
                services.AddHostedService<LicensingHostedService>();
                services.AddSingleton<IUiDispatcher, InlineDispatcher>().AddSingleton<IDispatcher, InlineDispatcher>();
            })
            .Build();
        var provider = host.Services;

        // The licence check runs off the UI thread at start; with no CodeMeter runtime here it ends in NoCodemeter.
        EventLogService.SetVerbosity(0);
        await provider.GetServices<IHostedService>().OfType<LicensingHostedService>().Single().StartAsync(default);
        var licence = provider.GetRequiredService<LicenseService>();
        Assert.Equal(LicenseService.LicenseServiceStatus.NoCodemeter, await licence.StatusChanged.ValueOrInitial());

        Assert.NotNull(provider.GetRequiredService<SignInService>());
        Assert.NotNull(provider.GetRequiredService<UpdateService>());
        Assert.NotNull(provider.GetRequiredService<IProjectContext>());
        Assert.NotNull(provider.GetRequiredService<INavigationService>());
        Assert.NotNull(provider.GetRequiredService<ProjectVM>());
        Assert.NotNull(provider.GetRequiredService<ReportsVM>());
        Assert.NotNull(provider.GetRequiredService<TimeSourceVM>());
        Assert.NotNull(provider.GetRequiredService<PlayerVM>());
        Assert.NotNull(provider.GetRequiredService<ProjectPlanVM>());
        Assert.True(SoldeNiaVersion.TryParse(provider.GetRequiredService<IVersionService>().Version, out _));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, SoldeNia.ReviewStudio.Services.SKUService.ManualFilename)));

        var (busy, name) = await SignInService.CacheUpdateAsync;
        Assert.False(busy);
        Assert.Equal(provider.GetRequiredService<SignInService>().IsCached, name.Length > 0);
    }
}
