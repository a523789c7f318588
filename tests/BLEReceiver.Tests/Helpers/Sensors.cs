/*
 * Builds BleStandIn peripherals laid out like standard Bluetooth sensors: each advertises a
 * service UUID, adds that GATT service with a notifying measurement characteristic and read-only
 * feature or configuration values, and hands the characteristics a test must notify or inspect
 * back through out parameters. Uuid expands the 16-bit assigned numbers, and FitnessMachine also
 * wires its control point to answer writes.
 */
using System;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BLEReceiver.Tests
{
    /// <summary>
    /// Stand-in peripherals with the standard GATT layout of each kind of sensor.
    /// </summary>
    internal static class Sensors
    {
        public const GattCharacteristicProperties Read = GattCharacteristicProperties.Read;
        public const GattCharacteristicProperties Notify = GattCharacteristicProperties.Notify;

        public static Guid Uuid(ushort id)
        {
            // The Bluetooth base UUID with the number in its first group as four lower-case hex
            // digits: 0x180D gives 0000180d-0000-1000-8000-00805f9b34fb.
            return new Guid($"0000{id:x4}-0000-1000-8000-00805f9b34fb");
        }

        public static Peripheral WithDeviceInformation(this Peripheral peripheral, string manufacturer, string model = "", string serial = "", string software = "")
        {
            // Service 0x180A with manufacturer name (2A29), model number (2A24), serial number
            // (2A25) and software revision (2A28), each as ASCII; omitted strings give empty
            // values. The same peripheral is returned so the call chains after a factory method.
            var dis = peripheral.AddService(Uuid(0x180A));
            dis.AddCharacteristic(Uuid(0x2A29), Read, System.Text.Encoding.ASCII.GetBytes(manufacturer));
            dis.AddCharacteristic(Uuid(0x2A24), Read, System.Text.Encoding.ASCII.GetBytes(model));
            dis.AddCharacteristic(Uuid(0x2A25), Read, System.Text.Encoding.ASCII.GetBytes(serial));
            dis.AddCharacteristic(Uuid(0x2A28), Read, System.Text.Encoding.ASCII.GetBytes(software));
            return peripheral;
        }

        public static Peripheral HeartRateStrap(ulong address, out PeripheralCharacteristic measurement)
        {
            // Only a measurement characteristic, with no feature value to read, which is why
            // Sensor is not used here.
            var strap = new Peripheral(address, "HR Strap", Uuid(0x180D));
            measurement = strap.AddService(Uuid(0x180D)).AddCharacteristic(Uuid(0x2A37), Notify);
            return strap;
        }

        /// <summary>
        /// A sensor with one service: a measurement that notifies and a feature value to read.
        /// </summary>
        private static Peripheral Sensor(ulong address, string name, ushort service, ushort measurementUuid, ushort featureUuid, byte[] feature, out PeripheralCharacteristic measurement)
        {
            var sensor = new Peripheral(address, name, Uuid(service));
            var gatt = sensor.AddService(Uuid(service));
            measurement = gatt.AddCharacteristic(Uuid(measurementUuid), Notify);
            gatt.AddCharacteristic(Uuid(featureUuid), Read, feature);
            return sensor;
        }

        public static Peripheral PowerMeter(ulong address, out PeripheralCharacteristic measurement)
        {
            // Cycling Power feature 0x0000000C sets bits 2 and 3: wheel and crank revolution data
            // supported.
            return Sensor(address, "Power Meter", 0x1818, 0x2A63, 0x2A65, new byte[] { 0x0C, 0x00, 0x00, 0x00 }, out measurement);
        }

        public static Peripheral SpeedCadenceSensor(ulong address, out PeripheralCharacteristic measurement)
        {
            // CSC feature 0x0003 means wheel and crank revolution data; a test can set it to
            // 0x0002 before connecting to leave crank data only.
            return Sensor(address, "Speed Cadence", 0x1816, 0x2A5B, 0x2A5C, new byte[] { 0x03, 0x00 }, out measurement);
        }

        public static Peripheral Footpod(ulong address, out PeripheralCharacteristic measurement)
        {
            // RSC feature bit 0: stride length supported.
            return Sensor(address, "Footpod", 0x1814, 0x2A53, 0x2A54, new byte[] { 0x01, 0x00 }, out measurement);
        }

        public static readonly Guid ZwiftService = new Guid("00000001-19ca-4651-86e5-fa29dcdd09d1");

        /// <summary>
        /// A Zwift controller advertising a Zwift service with its model in the manufacturer data.
        /// </summary>
        public static Peripheral ZwiftController(ulong address, string name, Guid service, byte model, bool encrypted, out ZwiftPeer peer)
        {
            var controller = new Peripheral(address, name, service);
            // The model byte sits under manufacturer key 0x094A, the same key the DeviceFactory
            // tests put the model under.
            controller.ManufacturerData[0x094A] = new[] { model };
            peer = new ZwiftPeer(controller.AddService(service), encrypted);
            return controller;
        }

        /// <summary>
        /// An FTMS trainer (bike data 2AD2) or treadmill (2ACD). Cadence and power are supported,
        /// and power, resistance, inclination and simulation targets. The control point answers
        /// 80 opcode 01 while answering is true.
        /// </summary>
        public static Peripheral FitnessMachine(ulong address, bool treadmill, out PeripheralCharacteristic data, out PeripheralCharacteristic controlPoint, Func<bool> answering = null, params Guid[] advertised)
        {
            // Given UUIDs replace the advertised FTMS UUID, but the FTMS GATT service is added
            // either way.
            var machine = new Peripheral(address, treadmill ? "Treadmill" : "Smart Trainer", advertised.Length > 0 ? advertised : new[] { Uuid(0x1826) });
            var ftms = machine.AddService(Uuid(0x1826));
            // Machine features 0x00004002 set bits 1 and 14, cadence and power; target features
            // 0x0000200E set bits 1, 2, 3 and 13, inclination, resistance, power and simulation.
            ftms.AddCharacteristic(Uuid(0x2ACC), Read, new byte[] { 0x02, 0x40, 0x00, 0x00, 0x0E, 0x20, 0x00, 0x00 });
            data = ftms.AddCharacteristic(Uuid(treadmill ? (ushort)0x2ACD : (ushort)0x2AD2), Notify);
            // Resistance range 0 to 100 in steps of 1, as three little-endian ushorts; a test may
            // overwrite it before connecting.
            ftms.AddCharacteristic(Uuid(0x2AD6), Read, new byte[] { 0x00, 0x00, 0x64, 0x00, 0x01, 0x00 });
            var cp = controlPoint = ftms.AddCharacteristic(Uuid(0x2AD9), GattCharacteristicProperties.Write | GattCharacteristicProperties.Indicate);
            cp.Written += command =>
            {
                // A null answering delegate means every write is answered.
                if (answering == null || answering())
                    cp.Notify(new byte[] { 0x80, command[0], 0x01 });
            };
            ftms.AddCharacteristic(Uuid(0x2ADA), Notify);
            return machine;
        }
    }
}
