/*
 * Writes DirectoryInfo values to JSON as their full path string and rebuilds them from that
 * string.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings;

public sealed class DirectoryInfoJsonConverter : JsonConverter<DirectoryInfo>
{
    public override DirectoryInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var val = reader.GetString();
        // A blank or null string reads back as null rather than as a DirectoryInfo.
        if (!string.IsNullOrWhiteSpace(val)) return new DirectoryInfo(val);
        return null;
    }

    public override void Write(Utf8JsonWriter writer, DirectoryInfo value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.FullName);
    }
}
