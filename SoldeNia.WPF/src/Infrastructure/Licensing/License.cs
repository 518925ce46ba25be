/*
 * Wraps one CodeMeter licence entry and reads its dates, texts and feature map, returning defaults
 * when no entry is held. The feature map is a 32-bit value that callers read either as single
 * flags or as bit ranges. ToString shows the product code, the maintenance end, the expiry if set,
 * the raw map, the value of bits 0 to 3 and the state of bit 4.
 */
using CodeMeter;
using System;
using System.Text;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    public class License
    {
        public License(CmBoxEntry2 box)
        {
            this.box = box;
        }

        public uint FirmCode
        {
            get { return box.FirmCode; }
        }

        public uint ProductCode
        {
            get { return box.ProductCode; }
        }

        public uint FirmAccessCounter
        {
            get { return box.FirmAccessCounter; }
        }

        /// <summary>
        /// Gets the Activation Date of the license.
        /// </summary>
        public DateTime GetActivation()
        {
            // A null entry yields the default DateTime rather than throwing; the other getters
            // follow the same pattern with 0, empty text or zero strings.
            if (box != null)
                return box.ActivationTime.GetDateTime();
            else
                return new DateTime();
        }

        public DateTime GetExpiration()
        {
            if (box != null)
                return box.ExpirationTime.GetDateTime();
            else
                return new DateTime();
        }

        public uint GetFeatureMap()
        {
            if (box != null)
                return box.FeatureMap;

            return 0;
        }

        /// <summary>
        /// Converts an unsigned integer to a binary string of 32 bits.
        /// </summary>
        public string GetFeatureMapBin()
        {
            // E.g. a map of 5 gives "101", left-padded with zeros to 32 characters.
            if (box != null)
                return Convert.ToString(box.FeatureMap, 2).PadLeft(32, '0');
            else
                return "0".PadLeft(32, '0');
        }

        public string GetFeatureMapHex()
        {
            // The hex is upper-case and padded to eight digits, e.g. 255 gives "0x000000FF".
            if (box != null)
                return $"0x{box.FeatureMap.ToString("X").PadLeft(8, '0')}";
            else
                return $"0x00000000";
        }

        /// <summary>
        /// The description of the firm item, as supplied by the vendor.
        /// </summary>
        public string GetFirmText()
        {
            if (box != null)
                return box.FirmItemText;

            return string.Empty;
        }

        public DateTime GetMaintenancePeriodEnd()
        {
            if (box != null)
                return box.MaintenancePeriodEnd.GetDateTime();
            else
                return new DateTime();
        }

        public DateTime GetMaintenancePeriodStart()
        {
            if (box != null)
                return box.MaintenancePeriodStart.GetDateTime();
            else
                return new DateTime();
        }

        /// <summary>
        /// Returns the bits from startBit to endBit inclusive, shifted down to bit 0. E.g. with
        /// startBit 2 and endBit 4, positions 4, 3 and 2 grow the filter to 0b111, and positions 1
        /// and 0 shift the map right twice, so a map of 0b11100 returns 0b111 = 7.
        /// </summary>
        public uint GetMultiBitFeature(uint startBit, uint endBit)
        {
            if (box == null)
                return 0;

            // Reversed bounds are swapped with arithmetic, so (3, 0) reads the same range as (0,
            // 3).
            if (endBit < startBit)
            {
                endBit = endBit + startBit;
                startBit = endBit - startBit;
                endBit = endBit - startBit;
            }

            uint bitmap = box.FeatureMap;
            uint filter = 0;
            for (int pos = (int)endBit; pos >= 0; --pos)
            {
                if (pos >= startBit)
                {
                    filter = filter << 1;
                    filter++;
                }
                else
                {
                    bitmap = bitmap >> 1;
                }
            }
            return (bitmap & filter);
        }

        /// <summary>
        /// Masks the bit at featureIndex with 2 to that power and shifts it back to 0 or 1, e.g.
        /// index 4 tests 16, so a map of 0x1F reports it enabled.
        /// </summary>
        public bool IsFeatureEnabled(uint featureIndex)
        {
            return (box != null) ?
                Convert.ToBoolean((box.FeatureMap & (long)Math.Pow(2, featureIndex)) >> (int)featureIndex) : false;
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append($"\nPC:{ProductCode}");
            result.Append($"\n--MP:{GetMaintenancePeriodEnd()}");
            if (GetExpiration() != default(DateTime))
                result.Append($"\n--EX:{GetExpiration()}");
            result.Append($"\n--FM:{GetFeatureMap()}");
            result.Append($"\n----Channels:{GetMultiBitFeature(0, 3)}");
            result.Append($"\n----Edge:{IsFeatureEnabled(4)}");
            return result.ToString();
        }

        private CodeMeter.CmBoxEntry2 box;
    }
}
