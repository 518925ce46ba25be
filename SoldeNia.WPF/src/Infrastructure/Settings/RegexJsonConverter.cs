/*
 * Reads a Regex from a bare pattern string or from an object with Pattern and optional Options,
 * and writes the object form. Null tokens, empty patterns and other token kinds read as null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Settings;

public sealed class RegexJsonConverter : JsonConverter<Regex>
{
    public override Regex? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var pattern = reader.GetString();
            // A bare string carries no options. An invalid pattern makes the Regex constructor
            // throw ArgumentException out of Read.
            return string.IsNullOrEmpty(pattern) ? null : new Regex(pattern);
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (!root.TryGetProperty("Pattern", out var patternEl))
            {
                return null;
            }

            var pattern = patternEl.GetString();
            var opts = RegexOptions.None;
            if (root.TryGetProperty("Options", out var optsEl))
            {
                // Options may be a flag name list such as "IgnoreCase, Multiline" or the numeric
                // value, e.g. 1 for IgnoreCase. Anything else leaves None.
                if (optsEl.ValueKind == JsonValueKind.String && Enum.TryParse(optsEl.GetString(), out RegexOptions parsed))
                {
                    opts = parsed;
                }
                else if (optsEl.ValueKind == JsonValueKind.Number && optsEl.TryGetInt32(out var i))
                {
                    opts = (RegexOptions)i;
                }
            }

            return string.IsNullOrEmpty(pattern) ? null : new Regex(pattern!, opts);
        }

        return null;
    }

    public override void Write(Utf8JsonWriter writer, Regex? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("Pattern", value.ToString());
        // Options.ToString() emits the comma-separated name list, which the Enum.TryParse branch
        // reads back.
        writer.WriteString("Options", value.Options.ToString());
        writer.WriteEndObject();
    }
}
