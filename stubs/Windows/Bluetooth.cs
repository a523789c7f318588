// Stand-in for Windows.Devices.Bluetooth: a BluetoothLEDevice object opens a stand-in peripheral
// that is in range (BleStandIn.Radio); its first GATT call connects the link.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1,
    }

    public sealed class BluetoothDeviceId
    {
        public string Id { get; }

        internal BluetoothDeviceId(string id)
        {
            Id = id;
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly Peripheral Peripheral;
        private readonly GattSession _session;
        private IReadOnlyList<GattDeviceService> _services;
        private bool _disposed;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        private BluetoothLEDevice(Peripheral peripheral)
        {
            Peripheral = peripheral;
            _session = new GattSession(new BluetoothDeviceId(peripheral.Id));
            DeviceInformation = new DeviceInformation(peripheral, Enumerable.Empty<string>());
            peripheral.Track(this);
        }

        public string Name => Peripheral.Name;
        public ulong BluetoothAddress => Peripheral.Address;
        public string DeviceId => Peripheral.Id;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus =>
            !_disposed && Peripheral.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        internal bool IsDisposed => _disposed;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var peripheral = Radio.Find(bluetoothAddress);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return FromBluetoothAddressAsync(Peripheral.AddressFromId(deviceId));
        }

        public static string GetDeviceSelector()
        {
            return GetDeviceSelectorFromPairingState(true);
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\" AND System.Devices.Aep.IsPaired:=" + pairingState;
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return GetGattServicesAsync(BluetoothCacheMode.Cached);
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (!Link())
            {
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));
            }
            lock (_session)
            {
                _services ??= Peripheral.Services.Select(s => new GattDeviceService(this, _session, s)).ToList();
            }
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, _services));
        }

        /// <summary>
        /// Every GATT call goes through here: it connects the link when it is down and makes this
        /// object one of its holders. False when the peripheral is out of range or this is disposed.
        /// </summary>
        internal bool Link()
        {
            return !_disposed && Peripheral.Hold(this);
        }

        internal void RaiseConnectionStatusChanged()
        {
            ConnectionStatusChanged?.Invoke(this, null);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Peripheral.Release(this);
        }
    }
}
