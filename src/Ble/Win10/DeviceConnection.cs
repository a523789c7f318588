/*
 * Wraps a Windows Bluetooth LE device for the shared connection base class. Connect resolves the
 * device from its Windows id and subscribes to status changes, which the handler turns into
 * OnConnected and OnDisconnected events. The _device field is read by every other member, so
 * Connect must succeed before GapAddr, BluetoothAddress, Pair or the characteristic lookups are
 * used. The lookups find a GATT service by UUID, trying one cache mode and then the other, and
 * wrap the results in Characteristic objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth;

namespace Ble.Win10
{
    using WinDevice = Windows.Devices.Bluetooth.BluetoothLEDevice;

    public class DeviceConnection : Ble.Common.DeviceConnection
    {
        /// <summary>
        /// Null until Connect finds a device; on each later Connect the old one is unsubscribed and
        /// disposed before being replaced.
        /// </summary>
        protected WinDevice _device = null;
        public BasicDeviceInfo BasicDeviceInfo = null;


        public async virtual Task<bool> Connect(Ble.Common.BasicDeviceInfo deviceInfo)
        {
            // The cast gives null for any other BasicDeviceInfo subclass, and the next check turns
            // that into an exception rather than a false result.
            BasicDeviceInfo = deviceInfo as BasicDeviceInfo;

            if (BasicDeviceInfo == null)
                throw new TypeAccessException("Expected Ble.Win10.DeviceInfo");

            // A device object from an earlier Connect is released first.
            if (_device != null)
            {
                _device.ConnectionStatusChanged -= _device_ConnectionStatusChanged;
                _device.Dispose();
            }
            // FromIdAsync gives null when no device matches the id, so true here only means a
            // device object exists; IsConnected and the status event report whether a link is
            // actually up.
            _device = await WinDevice.FromIdAsync(BasicDeviceInfo.WindowsId);

            if (_device != null)
            {
                _device.ConnectionStatusChanged += _device_ConnectionStatusChanged;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Releases the Windows device, which closes the link, and raises OnDisconnected.
        /// </summary>
        public async virtual Task Disconnect()
        {
            if (_device != null)
            {
                // Unsubscribing before Dispose keeps the status handler from raising a second
                // OnDisconnected for the same close.
                _device.ConnectionStatusChanged -= _device_ConnectionStatusChanged;
                _device.Dispose();
                this.FireOnDisconnected(this.BasicDeviceInfo);
            }
        }

        public override bool IsConnected
        {
            get
            {
                return _device != null && _device.ConnectionStatus == BluetoothConnectionStatus.Connected;
            }
        }
        public override byte[] GapAddr
        {
            get
            {
                // BitConverter emits the 8 bytes in machine order, little-endian on Windows, and
                // the first 6 keep the 48-bit address; for example 0xA1B2C3D4E5F6 becomes F6 E5 D4
                // C3 B2 A1.
                return BitConverter.GetBytes(_device.BluetoothAddress).Take(6).ToArray();
            }
        }
        public UInt64 BluetoothAddress { get { return _device.BluetoothAddress; } }

        private void _device_ConnectionStatusChanged(WinDevice sender, object args)
        {
            // Only these two statuses raise events; any other value is ignored.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                this.FireOnConnected(this.BasicDeviceInfo);
            }
            else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                this.FireOnDisconnected(this.BasicDeviceInfo);
            }
        }

        public async Task<Characteristic> GetCharacteristic(string serviceUuid, string characteristicUuid)
        {
            // Guid.Parse throws FormatException on malformed input, and nothing in this method
            // catches it, unlike the catch-all in GetCharacteristics.
            Guid svc_uuid = Guid.Parse(serviceUuid);

            // This lookup asks the device first and falls back to the cached list, the reverse of
            // the order in GetCharacteristics.
            var svcResult = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            var svc = svcResult.Services.FirstOrDefault(s => s.Uuid == svc_uuid);

            if (svc == null)
            {
                svcResult = await _device.GetGattServicesAsync();

                if (svcResult.Status != GattCommunicationStatus.Success)
                    BLEReceiver.Log.Warning("Failed to connect: " + svcResult.Status.ToString());

                svc = svcResult.Services.FirstOrDefault(i => i.Uuid == svc_uuid);
            }

            if (svc != null)
            {
                Guid char_uuid = Guid.Parse(characteristicUuid);

                var charResult = await svc.GetCharacteristicsForUuidAsync(char_uuid, BluetoothCacheMode.Uncached);

                if (charResult.Characteristics.Any())
                {
                    // When several characteristics share the UUID, only the first is wrapped; null
                    // is returned if either the service or the characteristic is missing.
                    return new Characteristic(charResult.Characteristics.First());
                }
            }
            return null;
        }

        public async Task<List<Characteristic>> GetCharacteristics(Guid serviceUuid)
        {
            try
            {
                var svcResult = await _device.GetGattServicesAsync();
                var svc = svcResult.Services.FirstOrDefault(s => s.Uuid == serviceUuid);

                if (svc == null)
                {
                    // The fallback asks the device itself, in case the cached list is stale.
                    svcResult = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                    if (svcResult.Status != GattCommunicationStatus.Success)
                        BLEReceiver.Log.Warning("Failed to connect: " + svcResult.Status.ToString());

                    svc = svcResult.Services.FirstOrDefault(i => i.Uuid == serviceUuid);
                }

                if (svc != null)
                {
                    var charResult = await svc.GetCharacteristicsAsync();

                    // An empty result counts as a failure, so callers get either a non-empty list
                    // or null, never an empty list.
                    if (charResult.Status != GattCommunicationStatus.Success || !charResult.Characteristics.Any())
                    {
                        BLEReceiver.Log.Error(String.Format("Could not get characteristics for service {0}, {1}", serviceUuid, charResult.Status));
                        return null;
                    }

                    List<Characteristic> characteristics = new List<Characteristic>();
                    foreach(var chara in charResult.Characteristics)
                    {
                        characteristics.Add(new Characteristic(chara));
                    }
                    return characteristics;
                }


            }
            catch (Exception e)
            {
                // Any exception, including one from a null _device before Connect, is logged and
                // turned into a null result.
                BLEReceiver.Log.Error(String.Format("Error getting characteristics for service {0} {1}", serviceUuid, e.Message));
            }
            return null;
        }

        public async override Task<bool> Pair()
        {
            DevicePairingResult result = await _device.DeviceInformation.Pairing.PairAsync();

            // Every other pairing status, such as a failure or a rejection, yields false.
            return (result.Status == DevicePairingResultStatus.AlreadyPaired || result.Status == DevicePairingResultStatus.Paired);
        }
        void Custom_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            BLEReceiver.Log.Debug(String.Format("Pairing Request: kind={0} pin={1} devPairing={2}", args.PairingKind, args.Pin, args.DeviceInformation.Pairing));
            // Every request is accepted after its kind and PIN are logged, with no check of the
            // PIN.
            args.Accept();
        }
    }    
}
