/*
 * Reads and writes Version values as JSON strings; for example, "1.2.3" becomes Version 1.2.3.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SoldeNiaVersionConverter : JsonConverter<Version>
    {
        public override Version? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                var versionString = reader.GetString();
                // Null, blank, malformed and non-string tokens all yield null rather than an
                // error, because an exception from GetString is swallowed as well.
                if(!string.IsNullOrWhiteSpace(versionString) && Version.TryParse(versionString, out var version))
                {
                    return version;
                }
            } catch { }
            return null;
        }

        public override void Write(Utf8JsonWriter writer, Version? value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value?.ToString());
        }
    }
}
