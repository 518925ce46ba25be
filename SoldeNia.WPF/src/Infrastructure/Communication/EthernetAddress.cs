/*
 * An IP endpoint with a port and a description, which also stores these three values as text
 * entries under the keys that its JSON constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.Json.Serialization;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class EthernetAddress : CommunicatorAddress
    {
        /// <summary>
        /// Needs all three keys: a missing key throws KeyNotFoundException, and malformed text
        /// throws from IPAddress.Parse or Int32.Parse.
        /// </summary>
        [JsonConstructor]
        public EthernetAddress(Dictionary<string, string> info) : this(IPAddress.Parse(info["Address"]), Int32.Parse(info["Port"], CultureInfo.InvariantCulture), info["PortDescription"])
        {
            
        }

        public string PortDescription { get; } = string.Empty;

        public EthernetAddress(IPAddress address, int port, string portDescription = "")
        {
            Address = address;
            Port = port;
            Add(@"Address", Address.ToString());
            Add(@"Port", $"{Port.ToString(CultureInfo.InvariantCulture)}");
            // An empty description falls back to the object's own ToString text, built from the
            // entries above.
            PortDescription = string.IsNullOrEmpty(portDescription) ? ToString() : portDescription;
            Add(@"PortDescription", PortDescription);
        }

        public IPAddress Address { get; }
        public int Port { get; }
    }
}
