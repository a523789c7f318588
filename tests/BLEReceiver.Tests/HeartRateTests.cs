/*
 * Checks that a heart rate strap's measurements and its Device Information manufacturer reach the
 * receiver.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BLEReceiver.Tests
{
    public class HeartRateTests : ReceiverTest
    {
        [Fact]
        public async Task StrapReportsHeartRateEnergyAndRRInterval()
        {
            var strap = Sensors.HeartRateStrap(0xA10000000001, out var measurement).WithDeviceInformation("Polar");
            Assert.True(BLE_Receiver.AddDevice(0x78, 0));

            await ConnectAsync(strap);
            measurement.Notify(new byte[] { 0x00, 72 });
            // Flags 0x19: 16-bit rate 150, energy 10 and one RR interval of 1024 (1 s in 1/1024 s
            // units); the first packet's 8-bit rate 72 reports energy and RR as 0.
            measurement.Notify(new byte[] { 0x19, 0x96, 0x00, 0x0A, 0x00, 0x00, 0x04 });

            Assert.Equal(new (ushort, ushort, ushort)[] { (72, 0, 0), (150, 10, 1024) }, HeartRates.ToArray());
            var info = BLE_Receiver.HeartRateDeviceInfo;
            Assert.True(info.Present);
            Assert.Equal("Polar", info.ManufacturerName);
        }
    }
}
