/*
 * Turns recorded data-log lines into named values by passing them to the data definer. One path
 * looks up the lines logged near a given time or event. The other scans every log and defines one
 * sample line per distinct leading "$" tag to list the available fields.
 */
using System.Text.RegularExpressions;

using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Projects;

namespace SoldeNia.WPF.Features.Eventing.Services;

public class HistoricalDataService
{
    private readonly IProjectContext projectContext;

    private readonly Features.DataDefinition.DataDefiningService definer;

    public HistoricalDataService(IProjectContext projectContext, Features.DataDefinition.DataDefiningService definer)
    {
        this.projectContext = projectContext;
        this.definer = definer;
    }

    public async Task<Dictionary<string, string>> GetDefinedDataForEvent(EventRecord eventRecord)
        => await GetDefinedDataAtTime(eventRecord.Timestamp, TimeSpan.FromSeconds(1));

    public async Task<Dictionary<string, string>> GetDefinedDataAtTime(DateTimeOffset dateTimeOffset, TimeSpan tolerance, CancellationToken cancellationToken = default)
    {
        Dictionary<string, string>? empty = new();

        IEnumerable<string>? definableData = await projectContext.DataLogs.GetDistinctDataAtTimeAsync(dateTimeOffset, tolerance, cancellationToken);
        // A null from either the log lookup or the definer yields a new empty dictionary, so
        // callers never receive null here.
        if (definableData is null)
            return empty;

        Dictionary<string, string>? result = definer.DefineData(definableData);
        if (result is null)
            return empty;

        return result;
    }

    public async Task<Dictionary<string, string>> GetDefinedDataFields(CancellationToken cancellationToken = default)
    {
        Dictionary<string, string>? empty = new();

        IReadOnlyList<Features.DataLogging.DataLog>? dataLogs = await projectContext.DataLogs.GetAllAsync(cancellationToken);
        if (dataLogs is null)
            return empty;

        Dictionary<string, string> uniqueFields = new();

        foreach (Features.DataLogging.DataLog dataLog in dataLogs)
        {
            // Only lines that start with "$" followed by word or hyphen characters count. For
            // "$ABC,1,2" the key is "$ABC", and only the first line seen for each key is kept.
            Match dollarMatch = Regex.Match(dataLog.Data, @"^\$[\w-]+");
            if (dollarMatch.Success && !uniqueFields.ContainsKey(dollarMatch.Value))
            {
                uniqueFields.Add(dollarMatch.Value, dataLog.Data);
            }
        }

        Dictionary<string, string> definedData = new();

        foreach (string item in uniqueFields.Values)
        {
            // Each sample's definition is passed to UpdateRange on the one dictionary that gathers
            // all tags.
            definedData.UpdateRange(definer.DefineData(item));
        }

        if (definedData is null)
            return empty;

        return definedData;
    }
}
