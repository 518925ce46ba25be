/*
 * Holds a licence's product code, maintenance end, channel count and streaming flag as plain
 * values, so they can be kept and compared without a CodeMeter entry.
 */
using System;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    public class LicenseInfo
    {
        /// <summary>
        /// An omitted expiration stays at default(DateTime), which ToString and the service's check
        /// treat as no expiry.
        /// </summary>
        public LicenseInfo(uint prod, DateTime maintenancePeriod, int channels, bool edge, DateTime expiration = default)
        {
            ProductCode = prod;
            MaintenancePeriod = maintenancePeriod;
            NumberOfChannels = channels;
            AllowEdgeStreaming = edge;
            Expiration = expiration;
        }

        public bool AllowEdgeStreaming { get; set; }

        public DateTime Expiration { get; set; }
        public DateTime MaintenancePeriod { get; }
        public int NumberOfChannels { get; set; }
        public uint ProductCode { get; set; }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append($"\nPC:{ProductCode}");
            result.Append($"\n--MP:{MaintenancePeriod}");
            if (Expiration != default(DateTime))
                result.Append($"\n--EX:{Expiration}");
            // The label is written empty; only the two derived features follow it.
            result.Append("\n--FM:");
            result.Append($"\n----Channels:{NumberOfChannels}");
            result.Append($"\n----Edge:{AllowEdgeStreaming}");
            return result.ToString();
        }
    }
}
