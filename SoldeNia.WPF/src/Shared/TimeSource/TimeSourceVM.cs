using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;

namespace SoldeNia.WPF.Shared.TimeSource;

/// <summary>
/// View-model / data wrapper for <see cref="CompositeTimeSource"/> that can be round-tripped through
/// the application settings JSON. This object carries the id and the currently-selected time source
/// type so that the user's choice survives a settings reload.
/// </summary>
[Obfuscation(Exclude = true)]
public class TimeSourceVM :
    ObservableObject,
    ISetting,
    IId
{
    private CompositeTimeSource source;

    public TimeSourceVM(CompositeTimeSource source)
    {
        Source = source;
        SyncSelectedTimeSourceTypeFromSource();
    }

    [JsonConstructor]
    public TimeSourceVM() { }

    /// <summary>
    /// Identifier for persistence.
    /// </summary>
    [Infrastructure.Settings.PrimaryKey]
    public int Id { get; set; }

    /// <summary>
    /// Assembly-qualified type name of the selected time source implementation.
    /// When loaded from settings, the corresponding instance is looked up in <see cref="CompositeTimeSource.TimeSourceServices"/>.
    /// </summary>
    public string? SelectedTimeSourceType { get; set; }

    [JsonIgnore]
    public CompositeTimeSource Source
    {
        get => source;
        private set => SetProperty(ref source, value);
    }

    public Task ApplySettingsAsync(object clone)
    {
        if (clone is not TimeSourceVM other)
        {
            return Task.CompletedTask;
        }

        SelectedTimeSourceType = other.SelectedTimeSourceType;
        ApplySelectedTimeSourceType();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wire a freshly-constructed source container in.
    /// </summary>
    public void AttachSource(CompositeTimeSource compositeTimeSource)
    {
        Source = compositeTimeSource ?? throw new ArgumentNullException(nameof(compositeTimeSource));
        ApplySelectedTimeSourceType();
    }

    public void SyncSelectedTimeSourceTypeFromSource()
    {
        SelectedTimeSourceType = Source?.SelectedTimeSource?.GetType().AssemblyQualifiedName;
    }

    private void ApplySelectedTimeSourceType()
    {
        if (Source == null || Source.TimeSourceServices.Count == 0)
        {
            return;
        }

        var target = Source.TimeSourceServices.FirstOrDefault(s =>
            string.Equals(s?.GetType().AssemblyQualifiedName, SelectedTimeSourceType, StringComparison.Ordinal))
            ?? Source.TimeSourceServices.First();

        Source.SelectedTimeSource = target;
    }
}
