/*
 * Reads a WPF Rect from JSON written either as an object with X, Y, Width and Height or as a comma
 * list or "{X=…,Y=…,Width=…,Height=…}" string. It always writes the object form. Null, malformed
 * or other inputs yield default(Rect) instead of throwing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;

namespace SoldeNia.WPF.Infrastructure.Settings;

/// <summary>
/// Converts a <see cref="Rect"/> to JSON format. It objective is to overide WPF rectangle
/// deserialization with legacy Winforms rectangle deserialization of MEdia eNgine 2023.
/// </summary>
public sealed class RectJsonConverter : JsonConverter<Rect>
{
    public override Rect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            // default(Rect) is a zero rectangle at the origin, not Rect.Empty, which has infinite
            // position and negative-infinite size.
            return default;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var str = reader.GetString();
            return ParseString(str);
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            // Property names match case-sensitively, so "x" or "width" make the whole rectangle
            // default.
            if (!root.TryGetProperty("X", out var xEl) ||
                !root.TryGetProperty("Y", out var yEl) ||
                !root.TryGetProperty("Width", out var wEl) ||
                !root.TryGetProperty("Height", out var hEl))
            {
                return default;
            }

            // TryGetDouble throws InvalidOperationException when a value is not a JSON number,
            // such as a quoted "10".
            if (!xEl.TryGetDouble(out var x) ||
                !yEl.TryGetDouble(out var y) ||
                !wEl.TryGetDouble(out var w) ||
                !hEl.TryGetDouble(out var h))
            {
                return default;
            }

            return new Rect(x, y, w, h);
        }

        return default;
    }

    public override void Write(Utf8JsonWriter writer, Rect value, JsonSerializerOptions options)
    {
        // A saved value therefore comes back through the StartObject branch, not the string
        // parser.
        writer.WriteStartObject();
        writer.WriteNumber("X", value.X);
        writer.WriteNumber("Y", value.Y);
        writer.WriteNumber("Width", value.Width);
        writer.WriteNumber("Height", value.Height);
        writer.WriteEndObject();
    }

    private static Rect ParseString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return default;
        }

        var parts = value.Split(',');
        // Example: "10,20,300,200" gives X=10, Y=20, Width=300, Height=200. Parsing follows the
        // current culture's number format.
        if (parts.Length == 4 &&
            double.TryParse(parts[0], out var px) &&
            double.TryParse(parts[1], out var py) &&
            double.TryParse(parts[2], out var pw) &&
            double.TryParse(parts[3], out var ph))
        {
            return new Rect(px, py, pw, ph);
        }

        // Fallback for text like "{X=10,Y=20,Width=300,Height=200}". Braces are optional, case is
        // ignored, and each number may hold only digits, minus signs and dots.
        var m = Regex.Match(value, @"\{?\s*X\s*=\s*(?<x>[-\d\.]+)\s*,\s*Y\s*=\s*(?<y>[-\d\.]+)\s*,\s*Width\s*=\s*(?<w>[-\d\.]+)\s*,\s*Height\s*=\s*(?<h>[-\d\.]+)\s*\}?", RegexOptions.IgnoreCase);
        if (m.Success &&
            double.TryParse(m.Groups["x"].Value, out var x) &&
            double.TryParse(m.Groups["y"].Value, out var y) &&
            double.TryParse(m.Groups["w"].Value, out var w) &&
            double.TryParse(m.Groups["h"].Value, out var h))
        {
            return new Rect(x, y, w, h);
        }

        return default;
    }
}
