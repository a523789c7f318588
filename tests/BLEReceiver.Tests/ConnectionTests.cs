using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ble.Devices;
using Ble.Devices.Services;
using Ble.Win10;
using BleStandIn;
using Xunit;

namespace BLEReceiver.Tests
{
    public class ConnectionTests : ReceiverTest
    {
        [Fact]
        public async Task FilteredPowerMeterGivesWayToTheTrainer()
        {
            var meter = Sensors.PowerMeter(0xC10000000001, out var power);
            var bike = Sensors.FitnessMachine(0xC10000000002, false, out var bikeData, out _);
            BLE_Receiver.AddDevice(0x0B, 0);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(meter, bike);
            Assert.Equal((byte)0x0B, BLE_Receiver.PowerDeviceInfo.DeviceType);
            Assert.True(BLE_Receiver.FilterDevice(0, 0x0B));
            power.Notify(Packet((ushort)0x0000, (short)300));
            bikeData.Notify(Packet((ushort)0x0041, (short)210));

            Assert.Equal((byte)0x11, BLE_Receiver.PowerDeviceInfo.DeviceType);
            Assert.Equal(new short[] { 210 }, Powers.ToArray());
            Assert.Equal((byte)0x11, PowerSources.Single().DeviceType);
            Assert.False(BLE_Receiver.FilterDevice(9, 0x0B));
        }

        /// <summary>
        /// A strap outranks a trainer for heart rate, and a device type the preference table
        /// does not score for an interface (a footpod for cadence) is never its source.
        /// </summary>
        [Fact]
        public async Task PreferenceScoresPickTheSource()
        {
            var strap = Sensors.HeartRateStrap(0xC20000000001, out _);
            var pod = Sensors.Footpod(0xC20000000002, out _);
            var bike = Sensors.FitnessMachine(0xC20000000003, false, out _, out _);
            BLE_Receiver.AddDevice(0x78, 0);
            BLE_Receiver.AddDevice(0x7C, 0);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(bike, strap, pod);

            Assert.Equal((byte)0x78, BLE_Receiver.HeartRateDeviceInfo.DeviceType);
            Assert.Equal((byte)0x7C, BLE_Receiver.RunningDeviceInfo.DeviceType);
            Assert.Equal((byte)0x11, BLE_Receiver.CadenceDeviceInfo.DeviceType);
            Assert.True(BLE_Receiver.FilterDevice(3, 0x78));
            Assert.Equal((byte)0x11, BLE_Receiver.HeartRateDeviceInfo.DeviceType);
        }

        [Fact]
        public async Task SportFollowsConnectionsAndDrops()
        {
            var strap = Sensors.HeartRateStrap(0xC30000000001, out _);
            var pod = Sensors.Footpod(0xC30000000002, out _);
            var meter = Sensors.PowerMeter(0xC30000000003, out _);
            BLE_Receiver.AddDevice(0x78, 0);
            BLE_Receiver.AddDevice(0x7C, 0);
            BLE_Receiver.AddDevice(0x0B, 0);

            await ConnectAsync(strap);
            await ConnectAsync(pod);
            await ConnectAsync(meter);
            // A sport left by an earlier test is reset to Unknown by the strap.
            WaitForSport(BLE_Receiver.SportType.Cycling);
            Radio.Remove(meter);

            Assert.Equal(0xC30000000003UL, Disconnected.Single());
            Assert.Equal(new[] { BLE_Receiver.SportType.Running, BLE_Receiver.SportType.Cycling, BLE_Receiver.SportType.Running }, Sports.SkipWhile(s => s == BLE_Receiver.SportType.Unknown));
            Assert.False(BLE_Receiver.PowerDeviceInfo.Present);
        }

        [Fact]
        public async Task CloseDisconnectsEveryDevice()
        {
            var strap = Sensors.HeartRateStrap(0xC40000000001, out _);
            var bike = Sensors.FitnessMachine(0xC40000000002, false, out _, out _);
            BLE_Receiver.AddDevice(0x78, 0);
            BLE_Receiver.AddDevice(0x11, 0);
            await ConnectAsync(strap, bike);

            // Expect other addresses, so the devices are not connected again once they advertise.
            BLE_Receiver.AddDevice(0x78, 1);
            BLE_Receiver.AddDevice(0x11, 1);
            BLE_Receiver.Close();

            WaitUntil(() => Disconnected.Count == 2, "both disconnect");
            Assert.False(strap.Connected || bike.Connected);
            Assert.False(BLE_Receiver.HeartRateDeviceInfo.Present);
            Assert.False(await BLE_Receiver.Update());
        }

        /// <summary>
        /// A smart bike heard before its type is expected does not keep that type from connecting.
        /// </summary>
        [Fact]
        public async Task ATypeExpectedAfterAnAdvertisementOfItConnects()
        {
            var smartBike = new[] { Sensors.Uuid(0x1826), ServiceFactory.WahooService_UUID, Sensors.Uuid(0x1818) };
            Radio.Add(Sensors.FitnessMachine(0xC50000000001, false, out _, out _, null, smartBike));
            Assert.True(await BLE_Receiver.Start());
            Thread.Sleep(300);
            BLE_Receiver.AddDevice(0x60, 0);

            await ConnectAsync(Sensors.FitnessMachine(0xC50000000002, false, out _, out _, null, smartBike));
        }

        [Fact]
        public async Task ADeviceConnectsAgainAfterItsDisconnect()
        {
            // It advertises no service, so the receiver leaves it alone.
            var strap = new Peripheral(0xC60000000001, "Strap");
            var measurement = strap.AddService(Sensors.Uuid(0x180D)).AddCharacteristic(Sensors.Uuid(0x2A37), Sensors.Notify);
            Radio.Add(strap);
            var device = new BLEBaseDevice(DeviceFactory.SensorDeviceType.HR, "Strap");
            var info = await new Adaptor().GetDevice(strap.Address);
            Assert.True(await device.Connect(info));
            await device.Disconnect();

            Assert.True(await device.Connect(info));
            await device.Start(CancellationToken.None);
            measurement.Notify(new byte[] { 0x00, 75 });
            Assert.Equal(75, ((IHeartRateService)device.GetService(typeof(IHeartRateService))).HeartRate);
        }
    }
}
