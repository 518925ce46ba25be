/*
 * Takes one comma-separated sentence from incoming text, picks a definition by its header, and
 * rebuilds the sentence through a positional format such as "{0},{2}". When no header is set, the
 * first cell of the data is adopted if it starts with '$'. That header then selects both the line
 * and the definition. LatestMatchData holds one field per data cell, named from the definition,
 * and UpdateDefCmd writes edited names back into that definition and raises DefinitionUpdated.
 * Each result lands in LatestMatch, which raises PropertyChanged and MatchUpdated only when the
 * text changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.CommandWpf;

namespace SoldeNia.WPF.Infrastructure.Communication;

public class NmeaMatcher : IMatcher, INotifyPropertyChanged {
    /// <summary>
    /// Stays null until SetDefs is called; while it is null, Parse returns empty and UpdateDefCmd
    /// cannot run.
    /// </summary>
    private IEnumerable<NmeaDefinition> defs;
    /// <summary>
    /// A placeholder {n} stands for the nth data cell after the header, so "{0}" alone keeps only
    /// the first data cell.
    /// </summary>
    private string format = "{0}";
    private string headerToMatch = string.Empty;
    private string latestMatch = string.Empty;
    private int fieldsCount;

    private RelayCommand updateDefCmd;

    [JsonIgnore]
    public ObservableCollection<NmeaField> LatestMatchData { get; } = new();

    [JsonIgnore]
    public DateTime LatestMatchTime { get; private set; } = DateTime.MinValue;

    [JsonIgnore]
    public string MatchType { get; set; } = "Header";

    public NmeaMatcher() {
        // Each field added to LatestMatchData is watched, so renaming it reports LatestMatchData
        // as changed to bindings.
        LatestMatchData.CollectionChanged += (_, e) => {
            if (e.NewItems != null && e.NewItems.Count > 0) {
                foreach (var item in e.NewItems) {
                    ((NmeaField)item).PropertyChanged += (__, ee) => {
                        if (ee.PropertyName == nameof(NmeaField.Name)) {
                            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LatestMatchData)));
                        }
                    };
                }
            }
        };
    }

    public NmeaMatcher(IEnumerable<NmeaDefinition> defs)
        : this() {
        SetDefs(defs);
    }

    public event EventHandler<NmeaDefinition> DefinitionUpdated;

    public event EventHandler<string> MatchUpdated;

    public event PropertyChangedEventHandler PropertyChanged;

    [JsonIgnore]
    public int FieldsCount {
        get => fieldsCount;
        set {
            if (fieldsCount == value) { return; }
            fieldsCount = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FieldsCount)));
        }
    }

    [JsonIgnore]
    public string Format {
        get => format;
        set {
            if (format == value) { return; }
            format = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Format)));
        }
    }

    public string HeaderToMatch {
        get => headerToMatch;
        set {
            if (headerToMatch == value) { return; }
            headerToMatch = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HeaderToMatch)));
        }
    }

    [JsonIgnore]
    public string LatestMatch {
        get => latestMatch;
        private set {
            if (latestMatch != value) {
                latestMatch = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(LatestMatch)));
                MatchUpdated?.Invoke(this, value);
            }
        }
    }
    public string Parse(string data) {
        if (string.IsNullOrEmpty(data)) { return string.Empty; }
        if (defs is null) { return string.Empty; }

        var cellsToMatch = HeaderParse(data).ToArray();
        // The header cell is not counted: "$GPGLL,a,b" gives three cells and FieldsCount 2. When
        // no line matches there are no cells, FieldsCount becomes -1 and the next check returns
        // empty.
        FieldsCount = cellsToMatch.Length - 1;
        if (cellsToMatch.Length == 0) { return string.Empty; }
        // Only a first cell starting with '$' is adopted; otherwise HeaderToMatch stays empty and
        // each call splits the whole data.
        if (string.IsNullOrEmpty(HeaderToMatch) && !string.IsNullOrEmpty(cellsToMatch[0]) && cellsToMatch[0].StartsWith('$')) {
            HeaderToMatch = cellsToMatch[0];
        }
        // Null when no definition has this header, in which case the fields keep the default empty
        // name.
        var def = defs.FirstOrDefault(d => d?.Header == HeaderToMatch);

        // A sentence whose field count differs from the one matched before it takes every field (the
        // first keeps the format it was given); its fields are named by its definition.
        if (LatestMatchData.Count != FieldsCount) {
            // For a new count of 3, SetFormat writes "{0},{1},{2}".
            if (LatestMatchData.Count > 0) {
                SetFormat(FieldsCount);
            }
            LatestMatchData.Clear();
            for (int i = 0; i < FieldsCount; i++) {
                LatestMatchData.Add(new NmeaField(def?.Fields.ElementAtOrDefault(i)?.Name ?? NmeaField.DefaultName));
            }
        }
        var unescaped = Strings.ToLiteral(Format);
        // When no header was found, the result starts with a bare comma: "a,b" with format "{0}"
        // gives ",b".
        unescaped = HeaderToMatch + "," + unescaped;
        // Placeholders are replaced as plain text, not through string.Format, so one beyond the
        // cell count stays literal: with two data cells, "{0},{5}" gives "$H,a,{5}".
        for (int i = 1; i <= FieldsCount; i++) {
            unescaped = unescaped.Replace("{" + (i - 1) + "}", cellsToMatch[i]);
        }
        // Updated on every parse that gets this far, even when LatestMatch is unchanged and raises
        // nothing.
        LatestMatchTime = DateTime.Now;

        LatestMatch = unescaped;
        return LatestMatch;
    }
    public async Task ParseAsync(string data) {
        // The whole parse runs on a pool thread, so LatestMatchData changes and the events happen
        // off the calling thread.
        await Task.Run(() => Parse(data));
    }

    public void SetDefs(IEnumerable<NmeaDefinition> defs) {
        // The sequence is kept as given, not copied, and is enumerated again on every parse.
        this.defs = defs;
    }
    private IEnumerable<string> HeaderParse(string data) {
        if (data is null) {
            return Array.Empty<string>();
        }
        // With a header set, only the first line starting with it (ordinal compare) is used, and
        // no such line gives no cells. Without a header the whole text is split, so a trailing
        // '\r' or '\n' stays in the last cell.
        var strings = data.Split('\n');
        data = string.IsNullOrEmpty(HeaderToMatch)?
            data : strings.FirstOrDefault(l => l.StartsWith(HeaderToMatch, StringComparison.Ordinal));
        // Splitting on a plain comma keeps empty cells: "$A,1,,2" gives four cells.
        return data is not null ? Regex.Split(data, ",") : Array.Empty<string>();
    }

    private void SetFormat(int fieldsCount) {
        var indeces = new uint[fieldsCount];
        for (uint i = 0; i < fieldsCount; i++) {
            indeces[i] = i;
        }
        SetFormat(indeces);
    }

    private void SetFormat(uint[] indeces) {
        // The doubled braces in the interpolated string emit literal braces around each index.
        Format = string.Join(",", indeces.Select(i => $"{{{i}}}"));
    }
    private void UpdateDefinition() {
        // Uses the same header lookup as Parse; nothing happens when no definition has that
        // header.
        var def = defs.FirstOrDefault(d => d.Header == HeaderToMatch);
        if(def is not null) {
            // Fields shown past the definition's length are blanked before the write-back, so a
            // definition with 2 fields and 4 shown ends with 4 fields, the last two unnamed.
            for(int i = 0; i < LatestMatchData.Count; i++) {
                if(i >= def.Fields.Count) {
                    LatestMatchData[i].Name = string.Empty;
                }
            }
            // The definition takes the names shown for the latest match.
            def.SetFieldNames(LatestMatchData.Select(f => f.Name));
            DefinitionUpdated?.Invoke(this, def);
        }
    }

    [JsonIgnore]
    public RelayCommand UpdateDefCmd => updateDefCmd ??= new(UpdateDefinition, () => defs is not null);
}
