/*
 * Keeps a list of registered ISetting objects and moves them through an ICRUD store. Save writes
 * the whole list with UpdateRange. LoadAsync reads a fresh copy of each object from the store and
 * passes it to that object's ApplySettingsAsync. An object takes part only if it was registered
 * before the call.
 */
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

    /// <summary>
    /// The container picks this constructor, which leaves crud null. The parameterless LoadAsync
    /// and Save then throw ArgumentNullException, so callers pass the store to the overloads.
    /// </summary>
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

        // Iterates a snapshot, so Register calls made while awaiting ApplySettingsAsync do not
        // break the enumeration.
        foreach (var setting in settings.ToList())
        {
            var type = setting.GetType();
            if (type is null)
            {
                continue;
            }

            // Example: a type with two constructors, none carrying an attribute whose type name
            // contains JsonConstructor, is not loaded and keeps its current values.
            if (type.GetConstructors().Length >= 2 && !type.GetConstructors().Any(c => c.GetCustomAttributes().Any(a => a.GetType().Name.Contains("JsonConstructor"))))
            {
                // HandyControl does not parse JsonIgnore for constructors, so without this craziness it will fail using default values.
                continue;
            }
            // Exceptions from Read fall outside the try below and end the whole load.
            var clone = crud.Read(setting, type) as ISetting;
            if (clone is null)
            {
                continue;
            }

            try
            {
                if (setting is not ISetting target)
                {
                    continue;
                }

                await target.ApplySettingsAsync(clone);
            }
            catch (Exception ex)
            {
                ApplySettingsError?.Invoke(this, $"Error applying settings to {type.Name}: {ex.Message}.");
            }
        }
    }

    public void Register(ISetting o)
    {
        if (o == null)
        {
            throw new ArgumentNullException(nameof(o));
        }

        // Duplicates are not checked, so the same object registered twice is loaded and saved
        // twice.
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
