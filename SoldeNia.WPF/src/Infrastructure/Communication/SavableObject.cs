/*
 * Base for observable objects whose [Savable] properties are kept in a settings store.
 * SaveSettings finds the marked properties by reflection and passes each one to Save, which skips
 * nulls and writes under a key built from the SettingsID parts. Loading runs on a worker thread
 * through SoldeNiaPropertySettings with the same ID and nest prefix.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Shared.Dispatch;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class SavableObject(ISettingsService settings, IDispatcher dispatcher, bool nest = false)
    : ObservableObject, ILoadable
{
    protected readonly ISettingsService? settings = settings;

    public SavableObject(
        ISettingsService settings,
        string id,
        IDispatcher dispatcher,
        bool nest = false,
        bool deferInit = true)
        : this(settings, new SettingsID(id), dispatcher, nest, deferInit)
    {
    }

    public SavableObject(
        ISettingsService settings,
        SettingsID id,
        IDispatcher dispatcher,
        bool nest = false,
        bool deferInit = true)
        : this(settings, dispatcher, nest)
    {
        SettingsID = id;

        // Without deferInit the saved values are in place when the constructor returns; with it
        // they wait for LoadSettingsAsync.
        if (!deferInit)
        {
            LoadSettings();
        }
    }

    public string ID => SettingsID.ID;

    public SettingsID SettingsID { get; set; } = new SettingsID(string.Empty);

    public virtual async Task LoadSettingsAsync(string path)
    {
        // The path is opened before reading so the load comes from that store. With no settings
        // service nothing is opened and loading returns at once.
        settings?.Open(path);
        await LoadSettingsAsync();
    }

    public virtual async Task LoadSettingsAsync()
    {
        await Task.Run(LoadSettings);
    }

    public virtual void SaveSettings()
    {
        foreach (var property in GetType().GetProperties())
        {
            if (property.GetCustomAttributes(true).OfType<Savable>().FirstOrDefault() is not null)
            {
                Save(property.Name, property.GetValue(this));
            }
        }
    }

    protected void Save<T>(string propertyName, T? value)
    {
        // The lookup is by name, so a property the runtime type lacks is silently ignored.
        var property = GetType().GetProperty(propertyName);

        if (property == null)
        {
            return;
        }

        var savableProp = property.GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();

        if (settings == null || savableProp == null)
        {
            return;
        }

        // SaveAsName replaces the property name only when it is non-empty.
        var saveName = !string.IsNullOrEmpty(savableProp.SaveAsName) ? savableProp.SaveAsName : propertyName;

        // Do not try to save null
        if (value is null)
        {
            return;
        }

        // Example: nest true, ID Cam, Prefix p_, Suffix _s and name Gain give the key
        // Cam\p_GainCam_s.
        settings!.Update((nest ? $"{ID}\\" : string.Empty) + $"{this.SettingsID.Prefix}{saveName}{this.SettingsID.ID}{this.SettingsID.Suffix}", value);
    }

    private void LoadSettings()
    {
        if (settings == null)
        {
            return;
        }

        SoldeNiaPropertySettings.LoadSettings(
            this, settings,
            dispatcher,
            // Prefix and Suffix are read as Save writes them.
            (nest ? $"{ID}\\" : string.Empty) + this.SettingsID.Prefix,
            this.SettingsID.ID + this.SettingsID.Suffix);
    }
}
