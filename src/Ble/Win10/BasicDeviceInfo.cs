/*
 * Carries the Windows device id that DeviceConnection.Connect uses to look up the device,
 * alongside the common name and address.
 */
using System;
using System.Xml.Serialization;
using System.Net.NetworkInformation;

namespace Ble.Win10
{
    public class BasicDeviceInfo : Ble.Common.BasicDeviceInfo
    {
        public string WindowsId { get; set; }
        public BasicDeviceInfo(string name, UInt64 address, string id) : base(name, address)
        {
            WindowsId = id;
        }
    }
}
