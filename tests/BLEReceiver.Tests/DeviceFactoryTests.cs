/*
 * Checks how DeviceFactory.GetDeviceForAdvertisement turns an advertisement's name, service UUIDs
 * and manufacturer data into a device type and a model byte. Ad builds each advertisement, and one
 * loop compares every case, reading a null device as no type and model 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ble.Devices;
using Ble.Win10;
using Xunit;

namespace BLEReceiver.Tests
{
    public class DeviceFactoryTests
    {
        /// <summary>
        /// Sixteen-bit service numbers, which Ad widens to full UUIDs through Sensors.Uuid; the
        /// Guid fields below are used as they are.
        /// </summary>
        const ushort FTMS = 0x1826, CPS = 0x1818, CSCS = 0x1816, RSCS = 0x1814, HRS = 0x180D, ZWIFT16 = 0xFC82;
        static readonly Guid Wahoo = new Guid("a026ee0b-0a7d-4ab3-97fa-f1500f9feb8b");
        static readonly Guid TacxFEC = new Guid("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e");
        static readonly Guid Sterzo = new Guid("347b0001-7635-408b-8918-8ff3949ce592");
        static readonly Guid Zwift = new Guid("00000001-19ca-4651-86e5-fa29dcdd09d1");

        /// <summary>
        /// Each service argument must be a Guid or a boxed ushort; a plain int literal would fail
        /// the (ushort) unboxing with an InvalidCastException, which is why the constants above are
        /// declared ushort.
        /// </summary>
        static AdvertisedInfo Ad(string name, params object[] services)
        {
            return new AdvertisedInfo
            {
                Name = name,
                ServiceUUIDs = services.Select(s => s is Guid g ? g : Sensors.Uuid((ushort)s)).ToList()
            };
        }

        /// <summary>
        /// The first matching branch wins, so a device advertising several services gets the
        /// most specific type.
        /// </summary>
        [Fact]
        public void ClassifiesInBranchOrder()
        {
            // For example, FTMS with CPS gives FEC with model 1, but adding the Wahoo UUID turns
            // the same trainer into SBIKE with model 0.
            var cases = new List<(AdvertisedInfo Ad, DeviceFactory.SensorDeviceType? Type, byte Model)>
            {
                (Ad("Trainer", FTMS, Wahoo, CPS), DeviceFactory.SensorDeviceType.SBIKE, 0),
                (Ad("KICKR BIKE 1234", HRS), DeviceFactory.SensorDeviceType.SBIKE, 0),
                (Ad("Schwinn 800", FTMS), DeviceFactory.SensorDeviceType.SBIKE, 0),
                (Ad("Trainer", FTMS, CPS), DeviceFactory.SensorDeviceType.FEC, 1),
                (Ad("Neo", TacxFEC, CPS), DeviceFactory.SensorDeviceType.FEC, 0),
                (Ad("Neo", TacxFEC, CPS, ZWIFT16), DeviceFactory.SensorDeviceType.FEC, 1),
                (Ad("Meter", CPS, CSCS, HRS), DeviceFactory.SensorDeviceType.CPS, 0),
                (Ad("Sensor", CSCS, RSCS), DeviceFactory.SensorDeviceType.CAD, 0),
                (Ad("Pod", RSCS, HRS), DeviceFactory.SensorDeviceType.FPOD, 0),
                (Ad("Steer", Sterzo, HRS), DeviceFactory.SensorDeviceType.STEER, 0),
                (Ad("Strap", HRS), DeviceFactory.SensorDeviceType.HR, 0),
                (Ad("Zwift Hub", Zwift), null, 0),
                (Ad("Nothing"), null, 0),
            };
            // The Zwift UUID alone, as in the Zwift Hub row, gives no device; with a byte under
            // manufacturer key 0x094A it gives CTRLS, and that byte, 9, comes back as the model.
            var click = Ad("Zwift Click", Zwift);
            click.MfgData[0x094A] = new byte[] { 0x09 };
            cases.Add((click, DeviceFactory.SensorDeviceType.CTRLS, 9));

            foreach (var (ad, type, model) in cases)
            {
                var device = DeviceFactory.GetDeviceForAdvertisement(ad);
                Assert.Equal(type, device?.DeviceType);
                Assert.Equal(model, device?.DeviceManufacturerType ?? 0);
            }
        }
    }
}
