// Stand-in for Windows.Devices.Bluetooth.Advertisement: once started, the watcher hears every
// stand-in peripheral in range that is not connected, about every 100 ms, until it is stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1,
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4,
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private const int ADVERTISING_INTERVAL_MS = 100;
        private CancellationTokenSource _running;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public bool AllowExtendedAdvertisements { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
                return;
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            var running = _running = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!running.IsCancellationRequested)
                {
                    // As with a radio, the first advertisement is heard a while after Start.
                    await Task.Delay(ADVERTISING_INTERVAL_MS);
                    foreach (var peripheral in Radio.InRange().Where(p => !p.Connected))
                    {
                        if (!running.IsCancellationRequested)
                            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral));
                    }
                }
            });
        }

        /// <summary>
        /// Stop sets Stopped at once and raises nothing. The Windows watcher also has a Stopped
        /// event, which this stub does not have.
        /// </summary>
        public void Stop()
        {
            _running?.Cancel();
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }

    /// <summary>
    /// Only the address and the advertisement are filled in. The Windows event args also carry
    /// signal strength, advertisement type and a timestamp, which this stub lacks.
    /// </summary>
    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(Peripheral peripheral)
        {
            BluetoothAddress = peripheral.Address;
            Advertisement = new BluetoothLEAdvertisement(peripheral);
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        private const byte COMPLETE_LOCAL_NAME = 0x09;

        internal BluetoothLEAdvertisement(Peripheral peripheral)
        {
            LocalName = peripheral.Name ?? "";
            ServiceUuids = peripheral.AdvertisedServices.ToList();
            ManufacturerData = peripheral.ManufacturerData.Select(m => new BluetoothLEManufacturerData(m.Key, new ByteBuffer(m.Value))).ToList();
            DataSections = new List<BluetoothLEAdvertisementDataSection>();
            if (LocalName != "")
                DataSections.Add(new BluetoothLEAdvertisementDataSection(COMPLETE_LOCAL_NAME, new ByteBuffer(Encoding.UTF8.GetBytes(LocalName))));
        }

        public string LocalName { get; }
        public IList<Guid> ServiceUuids { get; }
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; }
    }

    public sealed class BluetoothLEManufacturerData
    {
        internal BluetoothLEManufacturerData(ushort companyId, IBuffer data)
        {
            CompanyId = companyId;
            Data = data;
        }

        public ushort CompanyId { get; }
        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        internal BluetoothLEAdvertisementDataSection(byte dataType, IBuffer data)
        {
            DataType = dataType;
            Data = data;
        }

        public byte DataType { get; }
        public IBuffer Data { get; }
    }
}
