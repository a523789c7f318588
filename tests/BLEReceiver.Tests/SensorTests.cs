/*
 * Puts power meters, speed/cadence sensors and footpods through the receiver and checks what it
 * derives from their packets: power, speed from wheel revolutions over event time, cadence from
 * crank revolutions over event time, power from a curve, stride length, and device information.
 * One test also checks that an address given to AddDevice keeps another strap of that type from
 * connecting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ble.Devices.Services;
using BleStandIn;
using Xunit;

namespace BLEReceiver.Tests
{
    public class SensorTests : ReceiverTest
    {
        [Fact]
        public async Task OnlyTheExpectedAddressConnects()
        {
            var expected = Sensors.HeartRateStrap(0xAABBCCDDEE01, out _);
            var other = Sensors.HeartRateStrap(0xAABBCCDDEE02, out _);
            Assert.True(BLE_Receiver.AddDevice(0x78, "AA:BB:CC:DD:EE:01"));

            await ConnectAsync(expected);
            Radio.Add(other);
            // The check is that nothing happens, so there is no condition to wait for; the sleep
            // gives the receiver time to connect the second strap if it would.
            Thread.Sleep(400);

            Assert.False(other.Connected);
            Assert.DoesNotContain(0xAABBCCDDEE02UL, Connected);
            Assert.False(BLE_Receiver.AddDevice(0x7B, 0));
            Assert.Throws<FormatException>(() => BLE_Receiver.AddDevice(0x78, "zz"));
        }

        [Fact]
        public async Task PowerMeterReportsPowerSpeedAndCadence()
        {
            var meter = Sensors.PowerMeter(0xA20000000001, out var measurement);
            BLE_Receiver.AddDevice(0x0B, 0);

            await ConnectAsync(meter);
            // Flags 0x0030 add wheel and crank data. Between the packets, 2 wheel revolutions in
            // 1024/2048 s at 2.1 m each give 8.4 m/s, and 1 crank revolution in 1024/1024 s gives
            // 60 rpm; the first packet only sets the baseline, so one speed and one cadence come
            // out.
            measurement.Notify(Packet((ushort)0x0030, (short)250, 1000u, (ushort)1024, (ushort)100, (ushort)1024));
            measurement.Notify(Packet((ushort)0x0030, (short)250, 1002u, (ushort)2048, (ushort)101, (ushort)2048));

            Assert.All(Powers, power => Assert.Equal(250, power));
            Assert.NotEmpty(Powers);
            Assert.Equal(8.4f, Speeds.Single(), 3);
            Assert.Equal(new byte[] { 60 }, Cadences.ToArray());
            WaitForSport(BLE_Receiver.SportType.Cycling);
        }

        /// <summary>
        /// Optional fields ahead of the wheel data shift it, and a wheel time that wraps past
        /// 65535 still gives the real interval.
        /// </summary>
        [Fact]
        public async Task PowerMeasurementSkipsOptionalFieldsAndWrapsTheWheelTime()
        {
            var meter = Sensors.PowerMeter(0xA20000000002, out var measurement);
            BLE_Receiver.AddDevice(0x0B, 0);

            await ConnectAsync(meter);
            // Flags 0x0035 put pedal balance (50) and accumulated torque (7) ahead of the wheel
            // data. Event time 65000 to 500 is 500 + 65536 − 65000 = 1036 ticks, so the crank
            // gives 60 × 1024 / 1036 = 59.3, reported as 59.
            measurement.Notify(Packet((ushort)0x0035, (short)180, (byte)50, (ushort)7, 1000u, (ushort)65000, (ushort)100, (ushort)65000));
            measurement.Notify(Packet((ushort)0x0035, (short)180, (byte)50, (ushort)7, 1002u, (ushort)500, (ushort)101, (ushort)500));

            Assert.Equal(2 * 2.1f / (1036 / 2048f), Speeds.Single(), 3);
            Assert.Equal(new byte[] { 59 }, Cadences.ToArray());
        }

        /// <summary>
        /// A 16-bit crank count that wraps from 65535 to 1 is two revolutions, for a power meter
        /// and for a speed/cadence sensor alike. On a cadence-only sensor, the speed taken from
        /// the cadence stops with it.
        /// </summary>
        [Fact]
        public async Task CadenceCountsACrankCountThatWraps()
        {
            var meter = Sensors.PowerMeter(0xA20000000004, out var power);
            var sensor = Sensors.SpeedCadenceSensor(0xA30000000002, out var speedCadence);
            BLE_Receiver.AddDevice(0x0B, 0);
            BLE_Receiver.AddDevice(0x7A, 0);

            await ConnectAsync(meter);
            // Crank count 65535 to 1 is 2 revolutions in (4741 − 3000) / 1024 = 1.70 s, which is
            // 70.6 rpm, reported as 70.
            power.Notify(Packet((ushort)0x0020, (short)200, (ushort)65535, (ushort)3000));
            power.Notify(Packet((ushort)0x0020, (short)200, (ushort)1, (ushort)4741));
            Assert.Equal(new byte[] { 70 }, Cadences.ToArray());

            // Index 1 is the feature value, added after the measurement; 0x0002 makes the sensor
            // crank-only, and CSC flags 0x02 below send the same crank numbers as the power meter.
            sensor.Services[0].Characteristics[1].Value = new byte[] { 0x02, 0x00 };
            await ConnectAsync(sensor);
            speedCadence.Notify(Packet((byte)0x02, (ushort)65535, (ushort)3000));
            speedCadence.Notify(Packet((byte)0x02, (ushort)1, (ushort)4741));
            Assert.Equal(new byte[] { 70, 70 }, Cadences.ToArray());

            var csc = (CSCService)CurrentDevices.GetByAddress(sensor.Address).GetService(typeof(IVirtualPowerService));
            Assert.True(csc.Speed > 0);
            // No packets follow, so this waits for the receiver to drop cadence by itself, hence
            // the longer timeout.
            WaitUntil(() => csc.Cadence == 0, "cadence stops", 7000);
            Assert.Equal(0, csc.Power);
        }

        [Fact]
        public async Task SpeedCadenceSensorDerivesPowerFromTheCurve()
        {
            var sensor = Sensors.SpeedCadenceSensor(0xA30000000001, out var measurement);
            BLE_Receiver.AddDevice(0x7A, 0);

            await ConnectAsync(sensor);
            // CSC flags 0x03 send wheel then crank data. Wheel 500 to 503 over 1024/1024 s is 3 ×
            // 2.1 = 6.3 m/s; crank 50 to 51 over 512/1024 s is 120 rpm.
            measurement.Notify(Packet((byte)0x03, 500u, (ushort)1024, (ushort)50, (ushort)1024));
            measurement.Notify(Packet((byte)0x03, 503u, (ushort)2048, (ushort)51, (ushort)1536));

            Assert.Equal(6.3f, Speeds.Last(), 3);
            Assert.Equal(new byte[] { 120 }, Cadences.ToArray());
            Assert.Equal(new short[] { 107 }, Powers.ToArray());

            BLE_Receiver.SetPowerCurveParams(0, 0, 10, 0, 500);
            // Speed and cadence match the previous step, so the change in power comes from the new
            // curve parameters alone.
            measurement.Notify(Packet((byte)0x03, 506u, (ushort)3072, (ushort)52, (ushort)2048));

            Assert.InRange(Powers.Last(), (short)62, (short)63);
            Assert.True(BLE_Receiver.VirtualPowerDeviceInfo.Present);
            Assert.True(BLE_Receiver.CadenceDeviceInfo.Present);
        }

        [Fact]
        public async Task FootpodReportsSpeedCadenceAndStride()
        {
            var pod = Sensors.Footpod(0xA40000000001, out var measurement);
            BLE_Receiver.AddDevice(0x7C, 0);

            await ConnectAsync(pod);
            // RSC flags 0x01 add stride length: speed 1280/256 = 5.0 m/s, cadence 85, stride
            // 125/100 = 1.25 m.
            measurement.Notify(Packet((byte)0x01, (ushort)1280, (byte)85, (ushort)125));

            Assert.Equal(new[] { 5.0f }, Speeds.ToArray());
            Assert.Equal(new byte[] { 85 }, Cadences.ToArray());
            Assert.Equal(new[] { 1.25f }, Strides.ToArray());
            WaitForSport(BLE_Receiver.SportType.Running);
            Assert.Equal(0x08, BLE_Receiver.RunningDeviceInfo.CapabilitiesMap & 0x08);
        }

        [Fact]
        public async Task DeviceInfoCarriesTheDeviceInformationStrings()
        {
            var meter = Sensors.PowerMeter(0xA20000000003, out _).WithDeviceInformation("Stages", "Gen3", "SN42", "1.2.3");
            BLE_Receiver.AddDevice(0x0B, 0);

            await ConnectAsync(meter);
            var info = BLE_Receiver.PowerDeviceInfo;
            var byFunction = BLE_Receiver.GetDeviceInfoByFunction(0);

            Assert.True(info.Present);
            Assert.Equal(("Stages", "Gen3", "SN42", "1.2.3"), (info.ManufacturerName, info.ModelNum, info.SerialNum, info.SwVersion));
            // The address bytes run least significant first: 0xA20000000003 gives 03 00 00 00 00
            // A2.
            Assert.Equal(new byte[] { 0x03, 0, 0, 0, 0, 0xA2 }, info.DeviceAddress);
            Assert.Equal((byte)0x0B, info.DeviceType);
            // Function 0 gives the power device's info here. The address is compared on its own
            // because tuples holding byte arrays would compare references.
            Assert.Equal((info.DeviceName, info.ManufacturerName, info.DeviceType, info.Score), (byFunction.DeviceName, byFunction.ManufacturerName, byFunction.DeviceType, byFunction.Score));
            Assert.Equal(info.DeviceAddress, byFunction.DeviceAddress);
            Assert.False(BLE_Receiver.GetDeviceInfoByFunction(4).Present);
            // Function 9, outside 0 to 6, still returns an info that is not present rather than
            // throwing.
            Assert.False(BLE_Receiver.GetDeviceInfoByFunction(9).Present);
        }
    }
}
