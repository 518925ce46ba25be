/*
 * Collects live defined fields per relay sender. Each string from DataRelayService is defined,
 * stamped with the current time and merged into that sender's dictionary. DataUpdated then reports
 * the sender's values, and FieldsUpdated fires if the combined field names changed. A four-second
 * timer drops any sender holding a field older than ten seconds, so a source that stops sending
 * leaves CombinedData. As IDataDefinitionParsingService, DataDefined is DataUpdated.
 */
namespace SoldeNia.WPF.Features.DataDefinition;

using SoldeNia.WPF.Shared.DefinedData;
using SoldeNia.WPF.Shared.Extensions;
using SoldeNia.WPF.Shared.Unsorted;
using System.Collections.Concurrent;
using System.Timers;

public class DefinedDataRepo : IDefinedDataRepo, IDataDefinitionParsingService
{
    private readonly List<string> fields = new();
    private readonly TimeSpan ttl = TimeSpan.FromSeconds(10);
    private readonly DataDefiningService dataDefiningService;

    public DefinedDataRepo(DataRelayService relay, DataDefiningService dataDefiningService)
    {
        this.dataDefiningService = dataDefiningService;
        relay.DataReceived += Relay_DataReceived;
        cleanupTimer.Elapsed += CleanupTimer_Elapsed;
        cleanupTimer.Start();
    }

    public event EventHandler<Dictionary<string, string>> DataUpdated;
    public event EventHandler FieldsUpdated;

    event EventHandler<Dictionary<string, string>> IDataDefinitionParsingService.DataDefined
    {
        add => DataUpdated += value;
        remove => DataUpdated -= value;
    }

    public IEnumerable<KeyValuePair<string, string>> CombinedData
    {
        get
        {
            return Data.SelectMany(f => f.Value.GetData());
        }
    }

    /// <summary>
    /// Keyed by sender object. A sender whose ToString() equals an existing key's shares that key's
    /// entry.
    /// </summary>
    public ConcurrentDictionary<object, DefinedDataDictionary> Data { get; } = new();

    private System.Timers.Timer cleanupTimer { get; } = new System.Timers.Timer(4000);

    private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            foreach (var entry in Data)
            {
                foreach (var field in entry.Value)
                {
                    // A field stamped at t expires once Now passes t + 10 s. One stale field
                    // removes the sender's whole dictionary, not just that field.
                    if ((field.Value.Timestamp + ttl) < DateTime.Now)
                    {
                        Data.TryRemove(entry.Key, out var _);
                    }
                }
            }
        }
        catch
        { }
    }

    private void Relay_DataReceived(object? sender, string e)
    {
        // The sender is required because readings are stored under it.
        ArgumentNullException.ThrowIfNull(sender);

        var data = dataDefiningService.DefineData(e);

        if (data.Count == 0) { return; }
        var definedDataDict = new DefinedDataDictionary(data);

        var senderKey = sender;

        // Matching by ToString() lets a new sender instance reuse the entry of an earlier sender
        // with the same text.
        if (Data.Keys.Any(k => k.ToString() == sender.ToString()))
        {
            senderKey = Data.Keys.First(k => k.ToString() == sender.ToString());
        }

        try
        {
            if (Data.ContainsKey(senderKey))
            {
                Data[senderKey].UpdateRange(definedDataDict);
            }
            else
            {
                Data.AddOrUpdate(senderKey, definedDataDict, (key, oldValue) => definedDataDict);
            }
        }
        catch (Exception ex)
        {
            return;
        }


        // The timer runs on another thread and can remove the entry after the update, so presence
        // is checked again here.
        if (!Data.ContainsKey(senderKey)) { return; }

        try
        {
            DataUpdated?.Invoke(senderKey, Data[senderKey].GetData());
        }
        catch (KeyNotFoundException ex)
        { }

        var newFields = CombinedData.Select(o => o.Key);

        // The Order can be different. Check if the item are the same but with the same order. 
        if (!fields.SequenceEqual(newFields))
        {
            fields.Clear();
            fields.AddRange(newFields);
            FieldsUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
