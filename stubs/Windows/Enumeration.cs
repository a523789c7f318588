// Stand-in for Windows.Devices.Enumeration: device information, watchers and pairing for the
// stand-in peripherals in range, matched by the pairing-state selectors of BluetoothLEDevice.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown = 0,
        AssociationEndpoint = 5,
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0,
        AlreadyPaired = 2,
    }

    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1,
    }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(Peripheral peripheral, IEnumerable<string> requestedProperties)
        {
            Id = peripheral.Id;
            Name = peripheral.Name;
            Pairing = new DeviceInformationPairing(peripheral);
            Properties = requestedProperties.ToDictionary(p => p, p => PropertyValue(peripheral, p));
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        private static object PropertyValue(Peripheral peripheral, string property)
        {
            switch (property)
            {
                case "System.Devices.Aep.DeviceAddress":
                    return peripheral.Id.Substring(peripheral.Id.Length - "xx:xx:xx:xx:xx:xx".Length);
                case "System.Devices.Aep.IsConnected":
                    return peripheral.Connected;
                default:
                    return null;
            }
        }

        internal static IEnumerable<Peripheral> Matching(string selector)
        {
            return Radio.InRange().Where(p => BluetoothLEDevice.GetDeviceSelectorFromPairingState(p.Paired) == selector);
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter, additionalProperties);
        }

        public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            var found = Matching(aqsFilter).Select(p => new DeviceInformation(p, Enumerable.Empty<string>())).ToList();
            return Task.FromResult(new DeviceInformationCollection(found));
        }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list)
        {
        }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    /// <summary>
    /// Start reports, on a thread-pool thread, each matching peripheral through Added and then
    /// EnumerationCompleted; nothing more is reported once Stop has been called.
    /// </summary>
    public sealed class DeviceWatcher
    {
        private readonly string _selector;
        private readonly List<string> _properties;
        private volatile bool _stopped;

        internal DeviceWatcher(string selector, IEnumerable<string> properties)
        {
            _selector = selector;
            _properties = properties.ToList();
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            _stopped = false;
            Task.Run(() =>
            {
                foreach (var peripheral in DeviceInformation.Matching(_selector))
                {
                    if (_stopped)
                        return;
                    Added?.Invoke(this, new DeviceInformation(peripheral, _properties));
                }
                if (!_stopped)
                    EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            _stopped = true;
            Stopped?.Invoke(this, null);
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly Peripheral _peripheral;

        internal DeviceInformationPairing(Peripheral peripheral)
        {
            _peripheral = peripheral;
        }

        public bool IsPaired => _peripheral.Paired;

        public Task<DevicePairingResult> PairAsync()
        {
            var status = _peripheral.Paired ? DevicePairingResultStatus.AlreadyPaired : DevicePairingResultStatus.Paired;
            _peripheral.Paired = true;
            return Task.FromResult(new DevicePairingResult(status));
        }
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceInformationCustomPairing
    {
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        public DevicePairingKinds PairingKind { get; }
        public string Pin { get; }
        public DeviceInformation DeviceInformation { get; }

        public void Accept()
        {
        }
    }
}
