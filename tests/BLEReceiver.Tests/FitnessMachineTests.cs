/*
 * Drives an FTMS indoor bike and treadmill through the receiver: packets notified on the data
 * characteristic must come out as speed, cadence, power and heart rate events, and target calls
 * must come out as control point writes, recorded in controlPoint.Writes. The answering delegate
 * decides whether the peripheral acknowledges a write, and a Success acknowledgement is what lets
 * the receiver send its next throttled command.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BLEReceiver.Tests
{
    public class FitnessMachineTests : ReceiverTest
    {
        [Fact]
        public async Task IndoorBikeReportsDataAndTakesCommands()
        {
            bool answering = false;
            var bike = Sensors.FitnessMachine(0xB10000000001, false, out var data, out var controlPoint, () => answering);
            // Resistance levels 0 to 1000, above what the one-byte target holds.
            bike.Services[0].Characteristics.Single(c => c.Uuid == Sensors.Uuid(0x2AD6)).Value = new byte[] { 0x00, 0x00, 0xE8, 0x03, 0x01, 0x00 };
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(bike);
            // FTMS opcodes sent on connect: request control (00), reset (01), request control
            // again, then start or resume (07).
            Assert.Equal(new[] { "00", "01", "00", "07" }, controlPoint.Writes.Select(Hex));
            // Flags 0x0044 add cadence and power after the speed: 2700 in 0.01 km/h is 27 km/h, or
            // 7.5 m/s; 180 in half revolutions a minute is 90 rpm; power is 200 W.
            data.Notify(Packet((ushort)0x0044, (ushort)2700, (ushort)180, (short)200));

            Assert.Contains(7.5f, Speeds);
            Assert.Equal(new byte[] { 90 }, Cadences.ToArray());
            Assert.Equal(new short[] { 200 }, Powers.ToArray());
            WaitForSport(BLE_Receiver.SportType.Cycling);

            await BLE_Receiver.SetPowerTarget(200);
            Assert.Equal("05-C8-00", Hex(controlPoint.Writes.Last()));
            await BLE_Receiver.SetPowerTarget(210);
            // Four connect writes plus the 200 W command: with no answer to opcode 05 yet, the 210
            // W target is held back.
            Assert.Equal(5, controlPoint.Writes.Count);

            answering = true;
            controlPoint.Notify(new byte[] { 0x80, 0x05, 0x01 });
            await BLE_Receiver.SetSimulationParameters(3.5f, 0.004f, 0.6f, 2.5f, 1.0f);
            // Opcode 0x11 carries wind 2500 (2.5 m/s, the fourth argument), grade 350 (3.5 %, the
            // first), Crr 40 (0.004) and Cw 60 (0.6), each in its FTMS unit; the fifth argument
            // does not appear in the bytes.
            Assert.Equal("11-C4-09-5E-01-28-3C", Hex(controlPoint.Writes.Last()));
            await BLE_Receiver.SetBasicResistance(10);
            Assert.Equal("04-32", Hex(controlPoint.Writes.Last()));
            await BLE_Receiver.SetBasicResistance(100);
            // 10 becomes 0x32 (50), while 100 is held at 0xFF, the largest value one byte takes.
            Assert.Equal("04-FF", Hex(controlPoint.Writes.Last()));
        }

        /// <summary>
        /// Only a Success answer to a throttled command reopens the window early.
        /// </summary>
        [Fact]
        public async Task CommandWindowOpensOnlyOnASuccessAnswer()
        {
            var bike = Sensors.FitnessMachine(0xB10000000002, false, out _, out var controlPoint, () => false);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(bike);
            await BLE_Receiver.SetPowerTarget(150);
            // Result 04 is not Success, and the Success that follows answers opcode 07, not the
            // pending 05, so the 160 W target stays unsent.
            controlPoint.Notify(new byte[] { 0x80, 0x05, 0x04 });
            controlPoint.Notify(new byte[] { 0x80, 0x07, 0x01 });
            await BLE_Receiver.SetPowerTarget(160);
            Assert.Equal("05-96-00", Hex(controlPoint.Writes.Last()));

            controlPoint.Notify(new byte[] { 0x80, 0x05, 0x01 });
            await BLE_Receiver.SetPowerTarget(160);
            Assert.Equal("05-A0-00", Hex(controlPoint.Writes.Last()));
        }

        /// <summary>
        /// Every optional field ahead of power and heart rate moves them, the distance by three bytes.
        /// </summary>
        [Fact]
        public async Task IndoorBikeDataSkipsEveryOptionalField()
        {
            var bike = Sensors.FitnessMachine(0xB10000000003, false, out var data, out _);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(bike);
            // Flags 0x03FE set bits 1 to 9 and leave bit 0 clear, so after the speed come average
            // speed, cadence 160 (80 rpm), average cadence, distance, resistance 5, power 230,
            // average power 220, total, hourly and per-minute energy, and heart rate 133.
            data.Notify(Packet((ushort)0x03FE, (ushort)2000, (ushort)1999, (ushort)160, (ushort)150, (ushort)1, (byte)2, (short)5, (short)230, (short)220,
                               (ushort)10, (ushort)11, (byte)12, (byte)133));

            Assert.Equal(new short[] { 230 }, Powers.ToArray());
            Assert.Equal(new byte[] { 80 }, Cadences.ToArray());
            Assert.Equal((ushort)133, HeartRates.Single().HeartRate);
        }

        [Fact]
        public async Task TreadmillReportsSpeedAndTakesIncline()
        {
            var treadmill = Sensors.FitnessMachine(0xB20000000001, true, out var data, out var controlPoint);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(treadmill);
            // Flags 0 send speed alone: 1800 in 0.01 km/h is 18 km/h, or 5 m/s.
            data.Notify(Packet((ushort)0x0000, (ushort)1800));

            Assert.Equal(new[] { 5.0f }, Speeds.ToArray());
            WaitForSport(BLE_Receiver.SportType.Running);
            await BLE_Receiver.SetSimulationParameters(2.5f, 0.004f, 0.6f, 2.5f, 1.0f);
            // On a treadmill the 2.5 % grade goes out as opcode 03, target inclination, as 25 in
            // 0.1 % steps.
            Assert.Equal("03-19-00", Hex(controlPoint.Writes.Last()));
        }
    }
}
