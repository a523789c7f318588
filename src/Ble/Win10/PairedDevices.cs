using System;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace Ble.Win10
{
    public static class PairedDevices
    {
        /// <summary>
        /// Logs every paired BLE device and the GATT service UUIDs it reports, for diagnostics
        /// only; nothing is returned or kept.
        /// </summary>
        public static async Task ListPairedDevicesAsync()
        {
            // Get all devices paired device in our system
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector());

            foreach(DeviceInformation device in devices)
            {
                BLEReceiver.Log.Debug($"Device Name: {device.Name}, ID: {device.Id}, {device.Pairing}");

                // FromIdAsync yields null for a device it cannot open, which is skipped so the rest
                // are still listed.
                BluetoothLEDevice bleDevice = await BluetoothLEDevice.FromIdAsync(device.Id);
                if (bleDevice == null)
                    continue;
                var services = await bleDevice.GetGattServicesAsync();
                if(services.Services.Count>0)
                {
                    foreach(var s in services.Services)
                    {
                        BLEReceiver.Log.Debug($"  Service UUID: {s.Uuid}");
                        s.Dispose();
                    }
                }
                bleDevice.Dispose();
            }
        }
    }
}
