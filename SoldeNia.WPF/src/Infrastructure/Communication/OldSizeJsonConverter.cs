/*
 * Reads System.Drawing.Size from strings in the form Size.ToString produces and writes it back the
 * same way. Empty or non-matching strings read as a zero size.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;

public class OldSizeJsonConverter : JsonConverter<Size>
{
    public override Size Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var sizeString = reader.GetString();

        if (string.IsNullOrEmpty(sizeString))
        {
            return new Size(0, 0);
        }

        // Example: "{Width=640, Height=480}" yields 640 by 480. The match is unanchored, so
        // surrounding text is allowed, and negative numbers do not match.
        var regexPattern = new Regex(@"{Width=(\d+), Height=(\d+)}");

        var match = regexPattern.Match(sizeString);

        if (!match.Success)
        {
            return new Size(0, 0);
        }

        return new Size(
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    public override void Write(
        Utf8JsonWriter writer,
        Size value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
