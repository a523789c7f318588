/*
 * Base class for receiver tests: its constructor subscribes to the static BLE_Receiver events and
 * queues every value they carry, and Dispose unsubscribes, clears the radio and resets the device
 * filters. Tests connect peripherals with ConnectAsync, feed them bytes built by Packet, poll the
 * queues with WaitUntil and compare written bytes through Hex. The receiver and its events are
 * static and shared, so parallel test runs are turned off for the assembly; otherwise one test's
 * queues could fill from another test's devices.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BleStandIn;
using Ble.Devices.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLEReceiver.Tests
{
    /// <summary>
    /// Plays the game: records every BLE_Receiver event, and takes the stand-in devices out of
    /// range and clears the filters after each test.
    /// </summary>
    public abstract class ReceiverTest : IDisposable
    {
        /// <summary>
        /// Handlers run on pool threads while the test reads, so each record is a ConcurrentQueue;
        /// arrival order is kept, which checks using Last or Single rely on.
        /// </summary>
        protected readonly ConcurrentQueue<ulong> Connected = new ConcurrentQueue<ulong>();
        protected readonly ConcurrentQueue<ulong> Disconnected = new ConcurrentQueue<ulong>();
        protected readonly ConcurrentQueue<BLE_Receiver.SportType> Sports = new ConcurrentQueue<BLE_Receiver.SportType>();
        protected readonly ConcurrentQueue<short> Powers = new ConcurrentQueue<short>();
        protected readonly ConcurrentQueue<float> Speeds = new ConcurrentQueue<float>();
        protected readonly ConcurrentQueue<byte> Cadences = new ConcurrentQueue<byte>();
        protected readonly ConcurrentQueue<(ushort HeartRate, ushort Energy, ushort RRInterval)> HeartRates = new ConcurrentQueue<(ushort, ushort, ushort)>();
        protected readonly ConcurrentQueue<float> Strides = new ConcurrentQueue<float>();
        protected readonly ConcurrentQueue<(float Angle, int Raw)> Steers = new ConcurrentQueue<(float, int)>();
        protected readonly ConcurrentQueue<byte> Brakes = new ConcurrentQueue<byte>();
        protected readonly ConcurrentQueue<(string Key, bool LongPress)> KeyPresses = new ConcurrentQueue<(string, bool)>();
        protected readonly ConcurrentQueue<string> KeyReleases = new ConcurrentQueue<string>();
        protected readonly ConcurrentQueue<BLE_Receiver.BLEReceiverDeviceInfo> PowerSources = new ConcurrentQueue<BLE_Receiver.BLEReceiverDeviceInfo>();

        /// <summary>
        /// The tests wait by blocking pool threads, and the receiver and the stand-in work on pool
        /// threads too; with the default minimum of one thread a core, that work waits about half
        /// a second for each thread the pool adds.
        /// </summary>
        static ReceiverTest()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so these subscriptions are per test; without
        /// the matching removals in Dispose, the queues of finished tests would keep receiving
        /// events.
        /// </summary>
        protected ReceiverTest()
        {
            BLE_Receiver.DeviceConnectedEvent += OnConnected;
            BLE_Receiver.DeviceDisconnectedEvent += OnDisconnected;
            BLE_Receiver.SportChangeEvent += OnSport;
            BLE_Receiver.PowerChangeEvent += OnPower;
            BLE_Receiver.SpeedChangeEvent += OnSpeed;
            BLE_Receiver.CadenceChangeEvent += OnCadence;
            BLE_Receiver.HeartRateChangeEvent += OnHeartRate;
            BLE_Receiver.StrideLengthChangeEvent += OnStride;
            BLE_Receiver.SteerChangeEvent += OnSteer;
            BLE_Receiver.BrakeChangeEvent += OnBrake;
            BLE_Receiver.KeyPressEvent += OnKeyPress;
            BLE_Receiver.KeyReleaseEvent += OnKeyRelease;
        }

        public virtual void Dispose()
        {
            BLE_Receiver.DeviceConnectedEvent -= OnConnected;
            BLE_Receiver.DeviceDisconnectedEvent -= OnDisconnected;
            BLE_Receiver.SportChangeEvent -= OnSport;
            BLE_Receiver.PowerChangeEvent -= OnPower;
            BLE_Receiver.SpeedChangeEvent -= OnSpeed;
            BLE_Receiver.CadenceChangeEvent -= OnCadence;
            BLE_Receiver.HeartRateChangeEvent -= OnHeartRate;
            BLE_Receiver.StrideLengthChangeEvent -= OnStride;
            BLE_Receiver.SteerChangeEvent -= OnSteer;
            BLE_Receiver.BrakeChangeEvent -= OnBrake;
            BLE_Receiver.KeyPressEvent -= OnKeyPress;
            BLE_Receiver.KeyReleaseEvent -= OnKeyRelease;
            Radio.Clear();
            for (byte function = 0; function <= 6; function++)
                BLE_Receiver.FilterDevice(function, 0);
        }

        void OnConnected(global::Ble.Win10.BasicDeviceInfo device) => Connected.Enqueue(device.Address);
        void OnDisconnected(global::Ble.Win10.BasicDeviceInfo device) => Disconnected.Enqueue(device.Address);
        void OnSport(BLE_Receiver.SportType sport) => Sports.Enqueue(sport);
        void OnPower(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, short power) { Powers.Enqueue(power); PowerSources.Enqueue(device); }
        void OnSpeed(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, float speed) => Speeds.Enqueue(speed);
        void OnCadence(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, byte cadence) => Cadences.Enqueue(cadence);
        void OnHeartRate(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, ushort heartRate, ushort energy, ushort rr) => HeartRates.Enqueue((heartRate, energy, rr));
        void OnStride(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, float stride) => Strides.Enqueue(stride);
        void OnSteer(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, float angle, int raw) => Steers.Enqueue((angle, raw));
        void OnBrake(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, byte level) => Brakes.Enqueue(level);
        /// <summary>
        /// Keys are recorded by name; a release keeps no duration.
        /// </summary>
        void OnKeyPress(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, GamePadKeyMap.GamePadKey key, bool longPress) => KeyPresses.Enqueue((key.Name, longPress));
        void OnKeyRelease(BLE_Receiver.BLEReceiverDeviceInfo device, Guid service, GamePadKeyMap.GamePadKey key, long duration) => KeyReleases.Enqueue(key.Name);

        /// <summary>
        /// Puts the peripherals in range, starts the receiver and waits until each has connected.
        /// </summary>
        protected async Task ConnectAsync(params Peripheral[] peripherals)
        {
            // Every peripheral is put in range before Start, so the receiver can find all of them;
            // Start must return true or the test fails here.
            foreach (var peripheral in peripherals)
                Radio.Add(peripheral);
            Assert.True(await BLE_Receiver.Start());
            foreach (var peripheral in peripherals)
                WaitUntil(() => Connected.Contains(peripheral.Address), $"{peripheral.Name} connects");
        }

        /// <summary>
        /// The receiver updates the sport after the connect event, so tests wait for the sport.
        /// </summary>
        protected void WaitForSport(BLE_Receiver.SportType sport)
        {
            // Only the latest sport counts, so an earlier change to another sport does not end the
            // wait.
            WaitUntil(() => Sports.LastOrDefault() == sport, $"the sport is {sport}");
        }

        protected static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 3000)
        {
            // SpinWait.SpinUntil polls the condition until it holds or the timeout passes and
            // returns false on timeout; the what text then becomes the assertion message.
            Assert.True(SpinWait.SpinUntil(condition, timeoutMs), what);
        }

        /// <summary>
        /// Upper-case hex pairs joined by hyphens: { 5, 200, 0 } gives 05-C8-00, and a single byte
        /// gives no hyphen.
        /// </summary>
        protected static string Hex(byte[] data) => BitConverter.ToString(data);

        /// <summary>
        /// Little-endian fields as a sensor sends them: a byte, ushort, short or uint each.
        /// </summary>
        protected static byte[] Packet(params object[] fields)
        {
            // Each field gives its BitConverter bytes in the machine's byte order, little-endian
            // on common hosts; (ushort)0x0044, (short)200 gives 44 00 C8 00. An int, such as an
            // unsuffixed literal, throws, which is why callers cast or write 1000u.
            return fields.SelectMany(f => f switch
            {
                byte b => new[] { b },
                ushort u => BitConverter.GetBytes(u),
                short s => BitConverter.GetBytes(s),
                uint u => BitConverter.GetBytes(u),
                _ => throw new ArgumentException($"{f.GetType()} is not a field type")
            }).ToArray();
        }
    }
}
