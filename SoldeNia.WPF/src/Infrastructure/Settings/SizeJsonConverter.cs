/*
 * Reads System.Drawing.Size from JSON written as an object with integer Width and Height, or as
 * text in several size formats. It writes text: "Auto" for a zero size and "WIDTHxHEIGHT"
 * otherwise. Unreadable input yields default, the zero size, which is the same value written as
 * "Auto", so both round-trip.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Settings;

/// <summary>
/// Converts a <see cref="System.Drawing.Size"/> to JSON format. It objective is to overide WPF size
/// deserialization with legacy Winforms size deserialization of MEdia eNgine 2023.
/// </summary>
public sealed class SizeJsonConverter : JsonConverter<System.Drawing.Size>
{
    public override System.Drawing.Size Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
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
            if (!root.TryGetProperty("Width", out var wEl) ||
                !root.TryGetProperty("Height", out var hEl))
            {
                return default;
            }

            // TryGetInt32 fails for fractional numbers such as 1920.5, giving a zero size. It
            // throws InvalidOperationException when a value is not a JSON number.
            if (!wEl.TryGetInt32(out var w) ||
                !hEl.TryGetInt32(out var h))
            {
                return default;
            }

            return new System.Drawing.Size(w, h);
        }

        return default;
    }

    public override void Write(Utf8JsonWriter writer, System.Drawing.Size value, JsonSerializerOptions options)
    {
        if (value == default)
        {
            writer.WriteStringValue("Auto");
        }
        else
        {
            writer.WriteStringValue($"{value.Width}x{value.Height}");
        }
    }

    private static System.Drawing.Size ParseString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return default;
        }

        // Checked before the number patterns, so any text containing Auto or Not Specified reads
        // as zero even if it also holds numbers.
        if (value.Contains("Auto", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Not Specified", StringComparison.OrdinalIgnoreCase))
        {
            return default;
        }

        // Example format: "1920x1080"
        var parts = Regex.Match(value, @"(?<width>\d+)\s*x\s*(?<height>\d+)", RegexOptions.IgnoreCase);
        if (!parts.Success)
        {
            // Try different format, such as "(1920, 1080)"
            parts = Regex.Match(value, @"(?<width>\d+)\s*,\s*(?<height>\d+)");
        }

        if (!parts.Success)
        {
            // Try different format example: "Width=1920,Height=1080"
            parts = Regex.Match(value, @"\{Width=(?<width>\d+),\s*Height=(?<height>\d+)\}");
        }

        // Patterns are tried in order and may match anywhere in the text, so "Size: 1280 x 720 px"
        // gives 1280x720. Digit runs too large for int give the zero size.
        if (parts.Success &&
            int.TryParse(parts.Groups["width"].Value, out var w) &&
            int.TryParse(parts.Groups["height"].Value, out var h))
        {
            return new System.Drawing.Size(w, h);
        }

        return default;
    }
}
