// Stand-in for a Bluetooth LE device: what it advertises, its GATT services and characteristics,
// and its link. The link is up while a BluetoothLEDevice object that made a GATT call holds it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStandIn
{
    public class Peripheral
    {
        private readonly object _lock = new object();
        private readonly List<BluetoothLEDevice> _objects = new List<BluetoothLEDevice>();
        private readonly HashSet<BluetoothLEDevice> _holders = new HashSet<BluetoothLEDevice>();

        public Peripheral(ulong address, string name, params Guid[] advertisedServices)
        {
            Address = address;
            Name = name;
            AdvertisedServices = advertisedServices;
            // The adapter part of this id is fixed here. Windows puts the local radio's address
            // there.
            Id = "BluetoothLE#BluetoothLE00:00:00:00:00:00-" +
                 string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (40 - 8 * i)) & 0xFF).ToString("x2")));
        }

        public ulong Address { get; }
        public string Name { get; }
        public Guid[] AdvertisedServices { get; }
        public Dictionary<ushort, byte[]> ManufacturerData { get; } = new Dictionary<ushort, byte[]>();
        public bool Paired { get; set; }
        public bool Connected { get; private set; }
        public List<PeripheralService> Services { get; } = new List<PeripheralService>();
        internal string Id { get; }

        public PeripheralService AddService(Guid uuid)
        {
            var service = new PeripheralService(uuid);
            Services.Add(service);
            return service;
        }

        /// <summary>
        /// The link drops from the peripheral's side: every live object sees Disconnected.
        /// </summary>
        public void Disconnect()
        {
            BluetoothLEDevice[] live;
            lock (_lock)
            {
                if (!Connected)
                    return;
                LinkDown();
                live = _objects.ToArray();
            }
            foreach (var device in live)
                device.RaiseConnectionStatusChanged();
        }

        internal static ulong AddressFromId(string id)
        {
            ulong.TryParse(id?.Substring(Math.Max(0, id.Length - 17)).Replace(":", ""), System.Globalization.NumberStyles.HexNumber, null, out ulong address);
            return address;
        }

        internal void Track(BluetoothLEDevice device)
        {
            lock (_lock)
            {
                _objects.Add(device);
            }
        }

        internal bool Hold(BluetoothLEDevice device)
        {
            BluetoothLEDevice[] live = null;
            lock (_lock)
            {
                if (!Radio.InRange().Contains(this))
                    return false;
                _holders.Add(device);
                if (!Connected)
                {
                    Connected = true;
                    live = _objects.ToArray();
                }
            }
            if (live != null)
            {
                foreach (var d in live)
                    d.RaiseConnectionStatusChanged();
            }
            return true;
        }

        /// <summary>
        /// A disposed object lets go of the link without an event; the last holder takes it down.
        /// </summary>
        internal void Release(BluetoothLEDevice device)
        {
            lock (_lock)
            {
                _objects.Remove(device);
                if (_holders.Remove(device) && _holders.Count == 0)
                    LinkDown();
            }
        }

        /// <summary>
        /// Every link loss clears all subscriptions, even when Paired is set. A real bonded device
        /// keeps its client characteristic configuration across connections.
        /// </summary>
        private void LinkDown()
        {
            Connected = false;
            _holders.Clear();
            foreach (var characteristic in Services.SelectMany(s => s.Characteristics))
                characteristic.Configuration = GattClientCharacteristicConfigurationDescriptorValue.None;
        }
    }

    public class PeripheralService
    {
        internal PeripheralService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public List<PeripheralCharacteristic> Characteristics { get; } = new List<PeripheralCharacteristic>();

        public PeripheralCharacteristic AddCharacteristic(Guid uuid, GattCharacteristicProperties properties, byte[] value = null)
        {
            var characteristic = new PeripheralCharacteristic(uuid, properties, value);
            Characteristics.Add(characteristic);
            return characteristic;
        }
    }

    public class PeripheralCharacteristic
    {
        private readonly List<GattCharacteristic> _seenBy = new List<GattCharacteristic>();

        internal PeripheralCharacteristic(Guid uuid, GattCharacteristicProperties properties, byte[] value)
        {
            Uuid = uuid;
            Properties = properties;
            Value = value;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties Properties { get; }

        /// <summary>What a read returns; a notification sets it too.</summary>
        public byte[] Value { get; set; }

        /// <summary>Every value written by a central, in order.</summary>
        public ConcurrentQueue<byte[]> Writes { get; } = new ConcurrentQueue<byte[]>();

        /// <summary>The device's reaction to a write.</summary>
        public event Action<byte[]> Written;

        public bool Subscribed => Configuration != GattClientCharacteristicConfigurationDescriptorValue.None;

        internal GattClientCharacteristicConfigurationDescriptorValue Configuration { get; set; }

        /// <summary>
        /// Reaches ValueChanged on the undisposed objects only while a central is subscribed.
        /// </summary>
        public void Notify(byte[] value)
        {
            Value = value;
            if (!Subscribed)
                return;
            GattCharacteristic[] seenBy;
            lock (_seenBy)
            {
                _seenBy.RemoveAll(c => c.Service.Device.IsDisposed);
                seenBy = _seenBy.ToArray();
            }
            foreach (var characteristic in seenBy)
                characteristic.RaiseValueChanged(value);
        }

        internal void Track(GattCharacteristic characteristic)
        {
            lock (_seenBy)
            {
                _seenBy.Add(characteristic);
            }
        }

        internal void Write(byte[] value)
        {
            Writes.Enqueue(value);
            Written?.Invoke(value);
        }
    }
}
