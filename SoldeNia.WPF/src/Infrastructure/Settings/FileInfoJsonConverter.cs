/*
 * Writes FileInfo values to JSON as their full path string and rebuilds them from that string.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings;

public sealed class FileInfoJsonConverter : JsonConverter<FileInfo>
{
    public override FileInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var val = reader.GetString();
        // A blank or null string reads back as null rather than as a FileInfo.
        if (!string.IsNullOrWhiteSpace(val)) return new FileInfo(val);
        return null;
    }

    public override void Write(Utf8JsonWriter writer, FileInfo value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.FullName);
    }
}
