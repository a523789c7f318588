/*
 * Implements the Windows 10 Bluetooth adaptor. It finds Bluetooth LE devices with a Windows device
 * watcher, looks up a single device by its numeric address, and reads a device's GATT services,
 * characteristics and descriptors into plain info objects. EnumerateServices opens the device by
 * the WindowsId stored in a BasicDeviceInfo, which EnumerateDevices and GetDevice fill in. Each
 * Windows device and service object is disposed once its data has been copied out.
 */
using System;
using System.Collections.Generic;
using Ble.Common;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Linq;
using System.Threading.Tasks;

namespace Ble.Win10
{
    /// <summary>
    /// Implement a Bluetooth adaptor for Windows 10
    /// </summary>
    public class Adaptor : Common.Adaptor
    {
        /// <summary>
        /// Enumerate Bluetooth Devices
        /// </summary>
        public async override Task<IEnumerable<BasicDeviceInfo>> EnumerateDevices(
            int timeout_ms,
            bool pairing_state,
            System.Threading.CancellationToken cancel,
            Action<BasicDeviceInfo, System.Threading.CancellationTokenSource> onDeviceFound)
        {
            BLEReceiver.Log.Information("Enumerating Devices");
            // The Added and Updated handlers copy these requested properties into
            // device.Properties as strings.
            var requestedProperties = new System.Collections.Generic.List<string>() { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected" };
            var deviceWatcher = DeviceInformation.CreateWatcher(BluetoothLEDevice.GetDeviceSelectorFromPairingState(pairing_state), requestedProperties, DeviceInformationKind.AssociationEndpoint);
            var devices = new Dictionary<string, BasicDeviceInfo>();
            // Cancelling cts ends the wait below early. The caller's token, the watcher's Stopped
            // or EnumerationCompleted events, or the onDeviceFound callback (which receives cts)
            // can each cancel it.
            var cts = new System.Threading.CancellationTokenSource();
            // Disposing the registration when the method returns stops the caller's token from
            // reaching cts after enumeration is over.
            using var registration = cancel.Register(() => cts.Cancel());

            deviceWatcher.Added += (s, a) =>
            {
                // The last 17 characters of the id are taken as the MAC address. For example, an
                // id ending "aa:bb:cc:dd:ee:ff" becomes "aabbccddeeff" and parses to
                // 0xAABBCCDDEEFF; ulong.Parse throws if that tail is not hex.
                var id = a.Id.Substring(a.Id.Length - "xx:xx:xx:xx:xx:xx".Length);
                var address = ulong.Parse(string.Join("", id.Split(':')), System.Globalization.NumberStyles.HexNumber);
                var device = new BasicDeviceInfo(a.Name, address, a.Id);

                foreach (var p in a.Properties)
                {
                    device.Properties[p.Key] = p.Value?.ToString();
                }

                // Entries are keyed by the full Windows id, so a repeated Added event for the same
                // id replaces the earlier entry.
                devices[a.Id] = device;

                // The callback gets cts so it can end enumeration early, for example once it has
                // seen the device it wants.
                onDeviceFound?.Invoke(device, cts);
            };
            deviceWatcher.Updated += (s, a) =>
            {
                // Updates for ids that were never added, or were already removed, are dropped.
                if (!devices.ContainsKey(a.Id))
                {
                    return; // not yet added, ignore
                }

                foreach (var p in a.Properties)
                {
                    devices[a.Id].Properties[p.Key] = p.Value?.ToString();
                }
            };
            deviceWatcher.Removed += (s, a) =>
            {
                if (!devices.ContainsKey(a.Id))
                {
                    return; // not known, skip
                }
                devices.Remove(a.Id);
            };
            deviceWatcher.Stopped += (s, a) => cts.Cancel();
            // The wait stops once the watcher finishes its initial sweep, so the method can return
            // before timeout_ms has passed.
            deviceWatcher.EnumerationCompleted += (s, a) => cts.Cancel();

            deviceWatcher.Start();

            try
            {
                // Task.Delay either runs for the full timeout or throws TaskCanceledException when
                // cts is cancelled; both ways simply end the wait.
                await Task.Delay(timeout_ms, cts.Token);
            }
            catch (TaskCanceledException)
            {

            }
            finally
            {
                // The watcher is stopped whichever way the wait ended.
                deviceWatcher.Stop();
            }

            return devices.Values;
        }


        /// <summary>
        /// Get specific device info
        /// </summary>
        public async override Task<BasicDeviceInfo> GetDevice(UInt64 address)
        {
            // A null result means no device was found at this address. Only the name and id are
            // copied before the device is disposed.
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device == null)
            {
                return null;
            }

            var dev = new BasicDeviceInfo(device.Name, address, device.DeviceId);
            device.Dispose();
            return dev;
        }

        /// <summary>
        /// Enumerate Device Services and Properties
        /// </summary>
        public async Task<IEnumerable<ServiceInfo>> EnumerateServices(BasicDeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                throw new TypeAccessException("Expected Ble.Win10.DeviceInfo");
            }

            // The device is opened by its Windows id, not by its address.
            var device = await BluetoothLEDevice.FromIdAsync(deviceInfo.WindowsId);
            if (device == null)
            {
                return null;
            }

            var result = await device.GetGattServicesAsync();
            // Any GATT status other than Success also returns null, so callers cannot tell a
            // failed query from a device that was not found.
            if (result.Status != GattCommunicationStatus.Success)
            {
                device.Dispose();
                return null;
            }

            var services = new List<ServiceInfo>();

            // Builds a tree of services, then characteristics, then descriptors, keeping only
            // their UUIDs as strings.
            foreach (var service in result.Services)
            {
                var characteristics = new List<CharacteristicInfo>();

                Console.WriteLine("  Service UUID " + service.Uuid.ToString());
                // Get the characteristics
                var chars = await service.GetCharacteristicsAsync();

                foreach (var characteristic in chars.Characteristics)
                {
                    var descriptors = new List<DescriptorInfo>();
                    BLEReceiver.Log.Verbose("    Characteristic UUID " + characteristic.Uuid.ToString() + " " + characteristic.UserDescription);

                    // get descriptors
                    var ds = await characteristic.GetDescriptorsAsync();
                    foreach (var descriptor in ds.Descriptors)
                    {
                        descriptors.Add(new DescriptorInfo() { Uuid = descriptor.Uuid.ToString() });
                        BLEReceiver.Log.Verbose("      Descriptor UUID " + descriptor.Uuid.ToString() + " " + descriptor.ProtectionLevel.ToString());
                    }


                    var ch = new CharacteristicInfo() { Uuid = characteristic.Uuid.ToString(), Descriptors = descriptors };
                    characteristics.Add(ch);
                }

                var s = new ServiceInfo() { Uuid = service.Uuid.ToString(), Characteristics = characteristics };
                services.Add(s);
                // Each service is disposed once its characteristics have been copied.
                service.Dispose();
            }

            device.Dispose();
            return services;
        }
    }
}
