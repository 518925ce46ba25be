/*
 * Describes one field of a sentence: its name, the type its text should convert to, and an
 * optional regex that picks part of that text. GetMatchedData narrows raw text with the regex, and
 * TryParseData converts it with the TypeConverter for the type. The static helpers infer a type
 * from sample text or convert to a type known at compile time. Type is kept out of JSON, so a
 * field read back through the JSON constructor always gets int as its type.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Settings;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class NmeaField : ObservableObject
    {
        public const string DefaultName = "";
        private string name = DefaultName;
        private string regex;
        private Type type;

        [JsonConstructor]
        public NmeaField(string name = DefaultName) {
            Name = name;
            Type = typeof(int);
            Regex = string.Empty;
        }
        public NmeaField(string name, Type type) {
            Name = name;
            Type = type;
            Regex = string.Empty;
        }

        public NmeaField(string name, string regex) {
            Name = name;
            Type = typeof(string);
            Regex = regex;
        }

        public string Name {
            get => name;
            set {
                if (this.name == value) { return; }
                Set(nameof(Name), ref name, value);
            }
        }

        public string Regex { get => regex;
            set => Set(nameof(Regex), ref regex, value); }

        [JsonIgnore]
        public Type Type { get => type;
            set => Set(nameof(Type), ref type, value); }
        /// <summary>
        /// Tries int, then double, then DateTime, and falls back to string, using the current
        /// culture: "12" gives int, "12.5" gives double and "abc" gives string.
        /// </summary>
        public static Type InferType(string data) {
            if (!int.TryParse(data, out _)) {
                if (!double.TryParse(data, out _)) {
                    if (!DateTime.TryParse(data, out _)) {
                        return typeof(string);
                    }
                    return typeof(DateTime);
                }
                return typeof(double);
            }
            return typeof(int);
        }

        public static bool TryParseData<T>(string data, out T value) {
            try {
                // Any failure, including an exception thrown by the converter on bad text, ends as
                // false with value set to default.
                var converter = TypeDescriptor.GetConverter(typeof(T));
                if (converter != null) {
                    object result = converter.ConvertFromString(data);
                    // A result of another type, or null, also counts as a failure.
                    if (result is T typedResult) {
                        value = typedResult;
                        return true;
                    }
                }

                value = default;
                return false;
            } catch {
                value = default;
                return false;
            }
        }
        public string GetMatchedData(string data) {
            if (data is null) {
                return string.Empty;
            }
            // Without a pattern the text comes back unchanged, and the same happens when a pattern
            // does not match.
            if (string.IsNullOrEmpty(Regex)) { return data; }
            // A new Regex is built on every call; an invalid pattern throws ArgumentException here
            // instead of returning the text.
            var reg = new Regex(Regex);
            var m = reg.Match(data);
            if (!m.Success) {
                return data;
            }
            // With a capture group the first group wins: pattern "(\d+)m" on "12m" gives "12".
            // Without a group the whole match is returned.
            return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
        }
        public override string ToString() {
            // The text is the name alone, "name:TypeName" when only a type is set, or
            // "name:pattern" whenever a pattern exists, whatever the type.
            if (Type is null && string.IsNullOrEmpty(Regex)) { return Name; }
            if (string.IsNullOrEmpty(Regex)) {
                return Name + ":" + Type?.Name;
            }
            return Name + ":" + Regex;
        }
        public bool TryParseData(string data, out object value) {
            // Untyped and string fields always succeed and return the text as it is.
            if (Type is null || Type == typeof(string)) {
                value = data;
                return true;
            }

            try {
                var converter = TypeDescriptor.GetConverter(Type);
                if (converter != null) {
                    object result = converter.ConvertFromString(data);
                    if (result != null) {
                        value = result;
                        return true;
                    }
                }

                // On failure value keeps the original text, not a default as in the generic
                // overload, so callers can still show it.
                value = data;
                return false;
            } catch {
                value = data;
                return false;
            }
        }
    }
}
