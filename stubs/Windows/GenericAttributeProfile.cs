// Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile: the services and characteristics
// a stand-in peripheral declares, reached through the BluetoothLEDevice object that listed them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
    }

    [Flags]
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1,
    }

    public enum GattProtectionLevel
    {
        Plain = 0,
    }

    public enum GattSessionStatus
    {
        Closed = 0,
        Active = 1,
    }

    public sealed class GattSession
    {
        public BluetoothDeviceId DeviceId { get; }
        public bool MaintainConnection { get; set; }

        public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs> SessionStatusChanged;

        internal GattSession(BluetoothDeviceId deviceId)
        {
            DeviceId = deviceId;
        }
    }

    public sealed class GattSessionStatusChangedEventArgs
    {
        public GattSessionStatus Status { get; }
    }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }

        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }

        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }
    }

    public sealed class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDescriptor> Descriptors { get; }

        internal GattDescriptorsResult(GattCommunicationStatus status, IReadOnlyList<GattDescriptor> descriptors)
        {
            Status = status;
            Descriptors = descriptors;
        }
    }

    public sealed class GattReadResult
    {
        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }

        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }
    }

    public sealed class GattReadClientCharacteristicConfigurationDescriptorResult
    {
        public GattCommunicationStatus Status { get; }
        public GattClientCharacteristicConfigurationDescriptorValue ClientCharacteristicConfigurationDescriptor { get; }

        internal GattReadClientCharacteristicConfigurationDescriptorResult(GattCommunicationStatus status, GattClientCharacteristicConfigurationDescriptorValue value)
        {
            Status = status;
            ClientCharacteristicConfigurationDescriptor = value;
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; }

        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly IReadOnlyList<GattCharacteristic> _characteristics;

        internal GattDeviceService(BluetoothLEDevice device, GattSession session, PeripheralService service)
        {
            Device = device;
            Session = session;
            Uuid = service.Uuid;
            _characteristics = service.Characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
        }

        public Guid Uuid { get; }
        public BluetoothLEDevice Device { get; }
        public GattSession Session { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return GetCharacteristicsForUuidAsync(null);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            return GetCharacteristicsForUuidAsync(characteristicUuid);
        }

        private Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid? characteristicUuid)
        {
            if (!Device.Link())
            {
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
            }
            var found = _characteristics.Where(c => characteristicUuid == null || c.Uuid == characteristicUuid).ToList();
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private static readonly Guid CCCD_UUID = new Guid("00002902-0000-1000-8000-00805f9b34fb");
        private readonly PeripheralCharacteristic _characteristic;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCharacteristic(GattDeviceService service, PeripheralCharacteristic characteristic)
        {
            Service = service;
            _characteristic = characteristic;
            characteristic.Track(this);
        }

        public GattDeviceService Service { get; }
        public Guid Uuid => _characteristic.Uuid;
        public GattCharacteristicProperties CharacteristicProperties => _characteristic.Properties;
        public GattProtectionLevel ProtectionLevel => GattProtectionLevel.Plain;
        public string UserDescription => "";

        public Task<GattReadResult> ReadValueAsync()
        {
            if (!Service.Device.Link())
                return Task.FromResult(new GattReadResult(GattCommunicationStatus.Unreachable, null));
            return Task.FromResult(new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(_characteristic.Value ?? new byte[0])));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!Service.Device.Link())
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            _characteristic.Write(((ByteBuffer)value).Bytes);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!Service.Device.Link())
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            _characteristic.Configuration = clientCharacteristicConfigurationDescriptorValue;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattReadClientCharacteristicConfigurationDescriptorResult> ReadClientCharacteristicConfigurationDescriptorAsync()
        {
            var status = Service.Device.Link() ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
            return Task.FromResult(new GattReadClientCharacteristicConfigurationDescriptorResult(status, _characteristic.Configuration));
        }

        /// <summary>
        /// A characteristic that can notify or indicate has its configuration descriptor (0x2902).
        /// </summary>
        public Task<GattDescriptorsResult> GetDescriptorsAsync()
        {
            var descriptors = new List<GattDescriptor>();
            if ((CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0)
                descriptors.Add(new GattDescriptor(CCCD_UUID));
            return Task.FromResult(new GattDescriptorsResult(GattCommunicationStatus.Success, descriptors));
        }

        internal void RaiseValueChanged(byte[] value)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
        }
    }

    public sealed class GattDescriptor
    {
        public Guid Uuid { get; }
        public GattProtectionLevel ProtectionLevel => GattProtectionLevel.Plain;

        internal GattDescriptor(Guid uuid)
        {
            Uuid = uuid;
        }
    }
}
