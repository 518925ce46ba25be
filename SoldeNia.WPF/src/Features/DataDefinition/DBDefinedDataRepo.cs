/*
 * Holds the defined fields for the moment shown during playback. Each change of the clock's
 * recorded time fetches the project data log for that time, defines it through DataDefiningService
 * and replaces the current set. When no log is found, the current set is cleared. FieldsUpdated
 * fires only when the field names or their order change.
 */
using SoldeNia.WPF.Features.Player;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.DataDefinition;

public class DBDefinedDataRepo : IDefinedDataRepo
{
    private readonly DataDefiningService dataDefiningService;
    private readonly List<string> fields = new();
    private DefinedDataDictionary? dataRepo;
    private IProjectContext projectContext;

    public DBDefinedDataRepo(IProjectContext projectContext, IVideoPlaybackClock playbackClock, DataDefiningService dataDefiningService)
    {
        this.projectContext = projectContext;
        this.dataDefiningService = dataDefiningService;

        playbackClock.CurrentRecordedTimeChanged += PlaybackClock_CurrentRecordedTimeChanged;
    }

    public event EventHandler? FieldsUpdated;

    public IEnumerable<KeyValuePair<string, string>> CombinedData
    {
        get
        {
            return dataRepo?.GetData() ?? Enumerable.Empty<KeyValuePair<string, string>>();
        }
    }

    public Dictionary<string, string> DefineData(string dataString)
    {
        return dataDefiningService.DefineData(dataString);
    }

    /// <summary>
    /// An empty result returns early, so a reading that matches no definition leaves the previous
    /// values in place.
    /// </summary>
    private void DefineDataAndAdd(string dataString)
    {
        var data = dataDefiningService.DefineData(dataString);

        if (data.Count == 0)
        { 
            return; 
        }

        dataRepo = new DefinedDataDictionary(data);


        var newFields = CombinedData.Select(o => o.Key);

        // The Order can be different. Check if the item are the same but with the same order. 
        if (!fields.SequenceEqual(newFields))
        {
            fields.Clear();
            fields.AddRange(newFields);
            FieldsUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A null time means there is no current recorded time, so nothing is looked up.
    /// </summary>
    private async void PlaybackClock_CurrentRecordedTimeChanged(object? sender, DateTimeOffset? e)
    {
        if (!e.HasValue)
        {
            return;
        }

        // Requests the log for the given time and passes a one-second span with it.
        var dataLog = await projectContext.DataLogs.GetDataAtTimeAsync(e.Value, TimeSpan.FromSeconds(1), CancellationToken.None);

        if (dataLog is not null)
        {
            DefineDataAndAdd(dataLog);
        }
        else
        {
            if (dataRepo is not null)
            {
                dataRepo.Clear();
            }
        }
    }
}
