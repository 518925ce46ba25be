/*
 * Reads and writes an EthernetAddress as one JSON string of the form address:port. Reading never
 * fails: any text it cannot parse becomes a fixed loopback endpoint.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class EthernetAddressConverter : JsonConverter<EthernetAddress>
    {
        public override EthernetAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                string addressString = reader.GetString();

                // Parse the string to create a new EthernetAddress
                if (!string.IsNullOrWhiteSpace(addressString))
                {
                    string[] parts = addressString.Split(':');
                    // Only the first two colon-separated parts are used; for example, text ending
                    // in :502 gives port 502 and a description taken from ToString.
                    if (parts.Length >= 2 && IPAddress.TryParse(parts[0], out IPAddress address) && Int32.TryParse(parts[1], out int port))
                    {
                        return new EthernetAddress(address, port);
                    }
                }
            }
            catch 
            {
            }

            // Reached for a null, empty or malformed string, and for a non-string token, whose
            // GetString exception is swallowed above.
            return new EthernetAddress(IPAddress.Parse(@"127.0.0.1"), 8888); // Return a default value if parsing fails
        }

        public override void Write(Utf8JsonWriter writer, EthernetAddress value, JsonSerializerOptions options)
        {
            // Written in the address:port form that Read parses.
            writer.WriteStringValue(value is null ? null : $"{value.Address}:{value.Port}");
        }
    }
}
