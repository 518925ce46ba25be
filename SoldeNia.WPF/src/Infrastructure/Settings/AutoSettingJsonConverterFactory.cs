/*
 * Lets System.Text.Json treat placeholder text as a default value and write default values as
 * "Auto", for every type except string. On read, a string token that is blank or contains "Auto"
 * or "Not Specified" (any case) gives default(T), and any other token goes back to the serializer.
 * That inner call would land in this same converter again, so the options are cloned with the
 * factory swapped for one that skips only T. Nested members of T still get the placeholder
 * handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Settings;

public sealed class AutoSettingJsonConverterFactory : JsonConverterFactory
{
    private const string AutoNotSpecifiedString = "<Auto/Not Specified>";
    private const string AutoString = "Auto";
    // The type whose value is being read or written beneath this factory's own converter.
    private readonly Type? skip;

    public AutoSettingJsonConverterFactory(Type? skip = null) => this.skip = skip;

    public override bool CanConvert(Type typeToConvert)
    {
        // With strings excluded, text containing "Auto" in a string property stays as text instead
        // of turning into null.
        return typeToConvert != typeof(string) && typeToConvert != skip;
    }

    public override JsonConverter CreateConverter(
        Type typeToConvert, JsonSerializerOptions options)
    {
        // The element type is known only at run time, so the generic converter is built by
        // reflection.
        return (JsonConverter)Activator.CreateInstance(
            typeof(AutoSettingJsonConverter<>).MakeGenericType(typeToConvert))!;
    }


    private sealed class AutoSettingJsonConverter<T> : JsonConverter<T>
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                var val = reader.GetString();
                if (string.IsNullOrWhiteSpace(val) ||
                    val.Contains(AutoString, StringComparison.OrdinalIgnoreCase) ||
                    val.Contains("Not Specified", StringComparison.OrdinalIgnoreCase))
                    return default;
            }

            var safeOptions = CreateOptionsWithoutThisFactory(options);
            return JsonSerializer.Deserialize<T>(ref reader, safeOptions)!;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // Value types write "Auto" for their zero value too: an int 0 is written as "Auto" and
            // read back as 0.
            if (Equals(value, default(T)))
            {
                writer.WriteStringValue(AutoString);
                return;
            }

            var safeOptions = CreateOptionsWithoutThisFactory(options);
            JsonSerializer.Serialize(writer, value, safeOptions);
        }

        private static JsonSerializerOptions CreateOptionsWithoutThisFactory(JsonSerializerOptions options)
        {
            var clone = new JsonSerializerOptions(options);

            // The factory only skips T, so that T's own members still read and write "Auto".
            for (var i = clone.Converters.Count - 1; i >= 0; i--)
                if (clone.Converters[i] is AutoSettingJsonConverterFactory)
                    clone.Converters[i] = new AutoSettingJsonConverterFactory(typeof(T));

            return clone;
        }
    }
}
