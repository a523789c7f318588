using System;
using System.Collections.Generic;

namespace Ble.Win10
{
    /// <summary>
    /// Detailed data about an advertisement
    /// </summary>
    public class AdvertisedInfo
    {
        public UInt64 Address;
        /// <summary>
        /// Bluetooth address, formatted for display
        /// </summary>
        public string FormattedAddress => FormatAddress(Address);

        /// <summary>
        /// Bytes are taken from least significant up and each is prepended, so the output is most
        /// significant first; 0x112233445566 gives "11:22:33:44:55:66".
        /// </summary>
        public static string FormatAddress(UInt64 address)
        {
            var formatted = "";
            var b = address;
            // Only the low 48 bits are shown; higher bits are ignored.
            for (var i = 0; i < 6; i++)
            {
                var x = (byte)(b & 0xff);
                formatted = string.Format("{0:X2}:{1}", x, formatted);
                b = b >> 8;
            }
            // Each prepend leaves a colon after the first byte written, so the trailing one is
            // removed.
            formatted = formatted.TrimEnd(':');

            return formatted;
        }
        /// <summary>
        /// Device Name
        /// </summary>
        public string Name;
        /// <summary>
        /// Service GUIDs advertised
        /// </summary>
        public IList<Guid> ServiceUUIDs;
        /// <summary>
        /// Mapped dictionary of manufacturer data
        /// </summary>
        public Dictionary<ushort, byte[]> MfgData = new Dictionary<ushort, byte[]>();
        /// <summary>
        /// Mapped dictionary of Data Sections per Bluetooth specification
        /// </summary>
        public Dictionary<byte, byte[]> DataSections = new Dictionary<byte, byte[]>();
    }
}
