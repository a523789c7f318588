/*
 * Holds device-matching criteria, a name, addresses mapped to flags and service UUIDs, with no
 * matching logic of its own.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Advertisement;

namespace Ble.Win10
{
    public class DeviceFilter
    {
        public string ByName = null;
        public Dictionary<UInt64, bool> ByAddress = new Dictionary<ulong, bool>();
        public HashSet<Guid> ByServiceUUID = new HashSet<Guid>();
    }
}
