/*
 * At start, registers every ISetting in the container with SettingsService, loads the settings file
 * and applies its values; then saves whenever a setting's property changes, and once more at stop.
 */
using System.ComponentModel;
using Microsoft.Extensions.Hosting;
using SoldeNia.WPF.Shared.Abstractions;

namespace SoldeNia.WPF.Infrastructure.Settings;

public class SettingsHostedService(SettingsService settingsService, IFileCRUD crud, IEnumerable<ISetting> settings) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var setting in settings)
            settingsService.Register(setting);

        try
        {
            crud.Load();
        }
        catch (Exception)
        {
            // JSONFileCRUD keeps the entries that loaded, or has deleted a malformed file: start
            // with what is there.
        }

        await settingsService.LoadAsync();

        foreach (var setting in settings.OfType<INotifyPropertyChanged>())
            setting.PropertyChanged += (_, _) => settingsService.Save();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        settingsService.Save();
        return Task.CompletedTask;
    }
}
