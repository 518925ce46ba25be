/*
 * Routes every Now() call to whichever ITimeSourceService is selected in an observable list. The
 * params constructor rejects an empty set and selects its first entry. The parameterless
 * constructor leaves the list empty and nothing selected, and in that case Now() returns the local
 * clock.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldeNia.WPF.Shared.Extensions;

namespace SoldeNia.WPF.Shared.TimeSource;

/// <summary>
/// Selects one-source from a wide range of sources.
/// </summary>
public class CompositeTimeSource : ObservableObject, ITimeSourceService
{
    private ITimeSourceService? selectedTimeSource;

    public CompositeTimeSource() { }
    public CompositeTimeSource(params ITimeSourceService[] timeSourceServices)
    {
        if (timeSourceServices.Length == 0)
        {
            throw new ArgumentException("At least one time source service must be provided.", nameof(timeSourceServices));
        }

        TimeSourceServices.AddRange(timeSourceServices);
        selectedTimeSource = TimeSourceServices[0];
    }

    [JsonIgnore]
    public ObservableCollection<ITimeSourceService> TimeSourceServices { get; } = [];

    [JsonIgnore]
    public ITimeSourceService? SelectedTimeSource
    {
        get => selectedTimeSource;
        // SetProperty raises change notification only when the reference changes. Null is
        // accepted, and it makes Now() fall back to DateTimeOffset.Now.
        set => SetProperty(ref selectedTimeSource, value);
    }

    public DateTimeOffset Now()
    {
        return SelectedTimeSource?.Now() ?? DateTimeOffset.Now;
    }
}
