/*
 * Wraps a CodeMeter box description so a protection container can be identified and shown to
 * users. Its identity is a mask-serial string. Its kind is chosen only from the box mask: a mask
 * of 130 gives the virtual kind and any other mask gives the dongle kind.
 */
using CodeMeter;
using System.Windows.Media.Media3D;
using static System.Net.Mime.MediaTypeNames;

namespace SoldeNia.WPF.Infrastructure.Licensing
{
    public class Container
    {
        public Container(CmBoxInfo box)
        {
            cmBoxInfo = box;
        }

        /// <summary>
        /// Mask and serial are joined by a hyphen, e.g. mask 3 and serial 1234 give "3-1234"; IsBox
        /// builds the same string from the other box and compares.
        /// </summary>
        public string SerialNumber => $"{cmBoxInfo.BoxMask}-{cmBoxInfo.SerialNumber}";
        public ContainerType Type => cmBoxInfo.BoxMask == 130
            ? ContainerType.CmAct
            : ContainerType.CmDongle;
        public bool IsCmAct => cmBoxInfo.BoxMask == 130;
        /// <summary>
        /// This is not filled from the box; it stays 0 until a caller assigns it.
        /// </summary>
        public uint FirmCode { get; set; }

        public bool IsBox(CmBoxInfo box)
        {
            return SerialNumber.Equals($"{box.BoxMask}-{box.SerialNumber}");
        }

        public override string ToString()
        {
            return SerialNumber + " (" + ReadableContainerType(Type) + ")";
        }

        private string ReadableContainerType(ContainerType c)
        {
            switch (c)
            {
                case ContainerType.CmAct:
                    return "Virtual";
                case ContainerType.CmCloud:
                    return "Cloud";
                case ContainerType.CmDongle:
                    return "Dongle";
                default:
                    return "Unknown";
            }
        }

        private CmBoxInfo cmBoxInfo;
    }
}
