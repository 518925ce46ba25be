using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Shared.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Settings;

public class SettingsService
{
    readonly ICRUD crud;
    readonly List<object> settings = new();

    [PreferredConstructor]
    public SettingsService() { }
    public SettingsService(ICRUD crud)
    {
        this.crud = crud ?? throw new ArgumentNullException(nameof(crud));
    }

    /// <summary>
    /// Emitted when applying a specific setting object causes trouble.
    /// </summary>
    public event EventHandler<string> ApplySettingsError;

    public Task LoadAsync()
    {
        return LoadAsync(crud);
    }

    /// <summary>
    /// Reads all registered values and applies each.
    /// </summary>
    public async Task LoadAsync(ICRUD crud)
    {
        if (crud is null)
        {
            throw new ArgumentNullException(nameof(crud));
        }

        foreach (var setting in settings.ToList())
        {
            var t = setting.GetType();
            if (t is null)
            {
                continue;
            }

            if (t.GetConstructors().Length >= 2 && !t.GetConstructors().Any(c => c.GetCustomAttributes().Any(a => a.GetType().Name.Contains("JsonConstructor"))))
            {
                // HandyControl does not parse JsonIgnore for constructors, so without this craziness it will fail using default values.
                continue;
            }
            var obj = crud.Read(setting, t) as ISetting;
            if (obj is null)
            {
                continue;
            }

            try
            {
                if (setting is not ISetting nv)
                {
                    continue;
                }

                await nv.ApplySettingsAsync(obj);
            }
            catch (Exception ex)
            {
                ApplySettingsError?.Invoke(this, $"Error applying settings to {t.Name}: {ex.Message}.");
            }
        }
    }

    public void Register(ISetting o)
    {
        if (o == null)
        {
            throw new ArgumentNullException(nameof(o));
        }

        settings.Add(o);
    }

    public void Save()
    {
        Save(crud);
    }

    public void Save(ICRUD crud)
    {
        if (crud is null)
        {
            throw new ArgumentNullException(nameof(crud));
        }

        crud.UpdateRange(settings.ToList());
    }
}
