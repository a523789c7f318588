/*
 * Uses Ble.Win10 directly against scales put in range by InRange, each advertising and serving
 * 0x181D with one 2A9D characteristic: Adaptor finds devices by pairing state or address and lists
 * services, DeviceConnection pairs, reads, writes and subscribes, AdListener waits for
 * advertisements through a DeviceFilter, PairedDevices writes paired devices to the console, and
 * Log filters by level and opens a file. Tests that read console output swap in a StringWriter and
 * put the old writer back in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ble.Win10;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

namespace BLEReceiver.Tests
{
    /// <summary>
    /// The public Ble.Win10 calls on their own. The peripherals advertise a service the receiver
    /// does not look for, so it leaves them alone.
    /// </summary>
    public class Win10Tests : ReceiverTest
    {
        static readonly Guid Scale = Sensors.Uuid(0x181D);
        static readonly Guid Weight = Sensors.Uuid(0x2A9D);

        static Peripheral InRange(ulong address, string name, bool paired = false)
        {
            // The pairing state decides which of the two EnumerateDevices lists the peripheral
            // falls in.
            var peripheral = new Peripheral(address, name, Scale) { Paired = paired };
            var service = peripheral.AddService(Scale);
            // Read, both write kinds and notify on one characteristic, so a single scale serves
            // every connection step; its value starts as 01 02.
            service.AddCharacteristic(Weight, GattCharacteristicProperties.Read | GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Notify, new byte[] { 0x01, 0x02 });
            Radio.Add(peripheral);
            return peripheral;
        }

        [Fact]
        public async Task AdaptorEnumeratesByPairingState()
        {
            InRange(0xE10000000001, "Scale A");
            InRange(0xE10000000002, "Scale B");
            InRange(0xE10000000003, "Scale C", paired: true);
            var adaptor = new Adaptor();
            var found = new ConcurrentQueue<string>();

            var unpaired = await adaptor.EnumerateDevices(3000, false, CancellationToken.None, (device, cts) => found.Enqueue(device.Name));
            var paired = await adaptor.EnumerateDevices(3000, true, CancellationToken.None, null);

            // Sorted first, so the order in which devices are found does not matter.
            Assert.Equal(new[] { ("Scale A", 0xE10000000001UL), ("Scale B", 0xE10000000002UL) }, unpaired.Select(d => (d.Name, d.Address)).OrderBy(d => d.Name));
            Assert.Equal(new[] { "Scale A", "Scale B" }, found.OrderBy(n => n));
            Assert.Equal("Scale C", paired.Single().Name);

            Task<IEnumerable<BasicDeviceInfo>> scan = null;
            // The callback cancels on the first device found, then holds for up to 5 s or until
            // the scan task completes; the result must still hold just that one device. The ?.
            // covers a callback that runs before the task is assigned.
            scan = adaptor.EnumerateDevices(3000, false, CancellationToken.None, (device, cts) =>
            {
                cts.Cancel();
                SpinWait.SpinUntil(() => scan?.IsCompleted == true, 5000);
            });
            Assert.Single(await scan);
        }

        [Fact]
        public async Task AdaptorGetsADeviceAndListsItsServices()
        {
            var scale = InRange(0xE20000000001, "Scale");
            var adaptor = new Adaptor();

            var info = await adaptor.GetDevice(0xE20000000001);
            Assert.Equal("Scale", info.Name);
            Assert.True(await new DeviceConnection().Connect(info));
            // An address with no peripheral in range gives null.
            Assert.Null(await adaptor.GetDevice(0xE2000000FFFF));

            var service = (await adaptor.EnumerateServices(info)).Single();
            Assert.Equal(Scale.ToString(), service.Uuid);
            Assert.Equal(Weight.ToString(), service.Characteristics.Single().Uuid);
            // The one descriptor is the Client Characteristic Configuration, 0x2902, which goes
            // with notify.
            Assert.Equal("00002902-0000-1000-8000-00805f9b34fb", service.Characteristics.Single().Descriptors.Single().Uuid);

            Radio.Remove(scale);
            // Once out of range, listing services for the same info gives null.
            Assert.Null(await adaptor.EnumerateServices(info));
        }

        /// <summary>
        /// Takes a peripheral out of range once its name is written.
        /// </summary>
        sealed class OutOfRangeWhenNamed : StringWriter
        {
            public Peripheral Peripheral;

            public override void Write(string value)
            {
                base.Write(value);
                // Matching the comma after the name keeps a longer name that starts with it from
                // matching.
                if (value.Contains($"Device Name: {Peripheral.Name},"))
                    Radio.Remove(Peripheral);
            }
        }

        [Fact]
        public async Task PairedDevicesAreLoggedWithTheirServices()
        {
            // This paired scale goes out of range as soon as its name is logged, so the listing
            // must carry on past a device that disappears partway through.
            var leaving = InRange(0xE30000000003, "Leaving Scale", paired: true);
            InRange(0xE30000000001, "Paired Scale", paired: true);
            InRange(0xE30000000002, "Other Scale");
            var console = Console.Out;
            var output = new OutOfRangeWhenNamed { Peripheral = leaving };
            // Debug level so the listing reaches the console; finally sets Information back even
            // if the call throws.
            BLE_Receiver.LogLevel = Log.LogLevels.Debug;
            Console.SetOut(output);
            try
            {
                await PairedDevices.ListPairedDevicesAsync();
            }
            finally
            {
                Console.SetOut(console);
                BLE_Receiver.LogLevel = Log.LogLevels.Information;
            }

            Assert.Contains("Device Name: Paired Scale", output.ToString());
            Assert.Contains($"Service UUID: {Scale}", output.ToString());
            Assert.DoesNotContain("Other Scale", output.ToString());
        }

        [Fact]
        public async Task ConnectionPairsReadsWritesAndNotifies()
        {
            var scale = InRange(0xE40000000001, "Scale");
            var weight = scale.Services[0].Characteristics[0];
            var connection = new DeviceConnection();

            Assert.True(await connection.Connect(await new Adaptor().GetDevice(0xE40000000001)));
            Assert.True(await connection.Pair());
            Assert.True(scale.Paired);
            // Pairing an already paired device still returns true.
            Assert.True(await connection.Pair());

            var characteristic = await connection.GetCharacteristic(Scale.ToString(), Weight.ToString());
            Assert.Equal(new byte[] { 0x01, 0x02 }, await characteristic.Read());
            Assert.True(await characteristic.WriteWithResp(new byte[] { 0x10 }));
            Assert.True(await characteristic.WriteNoResp(new byte[] { 0x11 }));
            Assert.Equal(new[] { "10", "11" }, weight.Writes.Select(Hex));

            var received = new ConcurrentQueue<byte[]>();
            // The handler is attached before notifications are enabled, so the first one is not
            // missed.
            characteristic.OnGotData += data => received.Enqueue(data);
            Assert.True(await characteristic.EnableNotifyOrIndicate(true, false));
            weight.Notify(new byte[] { 0x42 });
            Assert.Equal("42", Hex(received.Single()));
            // A characteristic UUID the service lacks gives null.
            Assert.Null(await connection.GetCharacteristic(Scale.ToString(), Sensors.Uuid(0x2A00).ToString()));
        }

        [Fact]
        public async Task AdListenerWaitsForAdsThroughItsFilter()
        {
            var scale = InRange(0xE50000000001, "Kitchen Scale");
            scale.ManufacturerData[0x0059] = new byte[] { 0x07 };
            InRange(0xE50000000002, "Bathroom Scale");

            // Builds a fresh listener for each filter and disposes it on return; a matching
            // advertisement yields the device name, while a 400 ms wait that runs out ends in
            // TaskCanceledException, mapped to null.
            async Task<string> Heard(DeviceFilter filter, ulong address)
            {
                using var listener = new AdListener { DeviceFilter = filter };
                // The wait is registered before the watcher starts, so the first advertisement
                // cannot clear the waiters while it is added.
                var heard = listener.WaitForAd(address, 400, CancellationToken.None);
                listener.Start();
                try
                {
                    return (await heard).Name;
                }
                catch (TaskCanceledException)
                {
                    return null;
                }
            }

            using (var listener = new AdListener())
            {
                var heard = listener.WaitForAd(0xE50000000001, 2000, CancellationToken.None);
                listener.Start();
                var ad = await heard;
                Assert.Equal(("Kitchen Scale", Scale), (ad.Name, ad.ServiceUUIDs.Single()));
                Assert.Equal(new byte[] { 0x07 }, ad.MfgData[0x0059]);
                // A wait for an address no peripheral has ends in TaskCanceledException after 300
                // ms.
                await Assert.ThrowsAsync<TaskCanceledException>(() => listener.WaitForAd(0xE5000000FFFF, 300, CancellationToken.None));
            }

            var byAddress = new DeviceFilter();
            byAddress.ByAddress[0xE50000000001] = true;
            Assert.Equal("Kitchen Scale", await Heard(byAddress, 0xE50000000001));
            Assert.Null(await Heard(byAddress, 0xE50000000002));
            // A ByName of Bath lets Bathroom Scale through but not Kitchen Scale.
            Assert.Equal("Bathroom Scale", await Heard(new DeviceFilter { ByName = "Bath" }, 0xE50000000002));
            Assert.Null(await Heard(new DeviceFilter { ByName = "Bath" }, 0xE50000000001));
            var byService = new DeviceFilter();
            // The scale passes while its service UUID is in the set, with 0x180D beside it; with
            // 0x180D alone it no longer passes.
            byService.ByServiceUUID.UnionWith(new[] { Sensors.Uuid(0x180D), Scale });
            Assert.Equal("Kitchen Scale", await Heard(byService, 0xE50000000001));
            byService.ByServiceUUID.Remove(Scale);
            Assert.Null(await Heard(byService, 0xE50000000001));
        }

        [Fact]
        public void LogFiltersByLevelAndWritesToAFile()
        {
            var console = Console.Out;
            var output = new StringWriter();
            var folder = Directory.CreateTempSubdirectory().FullName;
            Console.SetOut(output);
            try
            {
                // Verbose level lets the verbose line out; Error level holds the information line
                // back.
                BLE_Receiver.LogLevel = Log.LogLevels.Verbose;
                Log.Verbose("verbose line");
                BLE_Receiver.LogLevel = Log.LogLevels.Error;
                Log.Information("information line");
                BLE_Receiver.LogLevel = Log.LogLevels.Information;

                // The missing subfolder cannot be opened, so the log stays closed and reports it
                // on the console; SetFilePath takes a folder path ending in a slash.
                Log.SetFilePath(Path.Combine(folder, "missing") + "/");
                Assert.False(Log.IsOpen);
                Log.SetFilePath(folder + "/");
                Log.Information("later line");
                Log.Flush();
            }
            finally
            {
                // Reset in finally with the console, so a failed assertion in the try still
                // restores both.
                Log.IsOpen = false;
                Console.SetOut(console);
            }

            Assert.Contains("verbose line", output.ToString());
            Assert.DoesNotContain("information line", output.ToString());
            Assert.Contains("Could not open the log file", output.ToString());
            var file = Directory.GetFiles(folder).Single();
            // The file name is eight digits, a hyphen, six digits and _BLE_Receiver.log.
            Assert.Matches(@"/\d{8}-\d{6}_BLE_Receiver\.log$", file);
            var text = File.ReadAllText(file);
            Assert.Contains("Starting BLE Receiver", text);
            Assert.Contains("later line", text);
        }
    }
}
