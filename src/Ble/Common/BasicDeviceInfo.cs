using System;
using System.Collections.Generic;

namespace Ble.Common
{
    /// <summary>
    /// Name and address of a device, with any properties the platform reported for it.
    /// </summary>
    public class BasicDeviceInfo
    {
        public string Name { get; private set; }
        public UInt64 Address { get; private set; }

        /// <summary>
        /// The address as "11:22:33:44:55:66".
        /// </summary>
        public string AddressString => Ble.Win10.AdvertisedInfo.FormatAddress(Address);

        public Dictionary<string, string> Properties { get; private set; } = new Dictionary<string, string>();

        public BasicDeviceInfo(string name, UInt64 address)
        {
            Name = name;
            Address = address;
        }
    }
}
