/*
 * Holds a sentence header and an ordered list of named fields, keyed by the header for settings
 * storage. A definition can be built from plain names or from existing field objects.
 * SetFieldNames applies a new set of names to the existing list through MakeEqualTo, because
 * Fields has no setter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Extensions;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class NmeaDefinition : ObservableObject
    {

        private string header;

        public NmeaDefinition(string header) : this(header, new List<NmeaField>()) { }

        public List<NmeaField> Fields { get; } = new();

        public NmeaDefinition(string header, IEnumerable<string> fieldNames) {
            Header = header;
            // Each name becomes a field with the NmeaField defaults, an int type and no pattern.
            Fields = fieldNames.Select(f => new NmeaField(f)).ToList();
        }

        // The one constructor JSON uses, its fields typed as the property is.
        [JsonConstructor]
        public NmeaDefinition(string header, List<NmeaField> fields) {
            Header = header;
            // The list is copied, so later changes to the caller's list do not reach this
            // definition, though the field objects are shared.
            Fields = fields.ToList();
        }

        [PrimaryKey]
        public string Header { get => header;
            set => Set(nameof(Header), ref header, value); }

        public void SetFieldNames(IEnumerable<string> names) {
            Fields.MakeEqualTo(names.Select(f => new NmeaField(f)).ToList());
        }

        public override string ToString()
        {
            // Example: header $GPGGA with default fields time and lat gives
            // "$GPGGA,time:Int32,lat:Int32".
            return Header + "," + string.Join(",", Fields);
        }
    }
}
