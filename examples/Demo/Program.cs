using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLEReceiver;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// Plays the game's part against a stand-in heart-rate strap and a stand-in FTMS indoor bike.
/// Usage: dotnet run --project examples/Demo -- [heart rate bpm] [power W] [cadence rpm] [speed km/h]
/// </summary>
static class Program
{
    /// <summary>
    /// Expands a 16-bit assigned number on the Bluetooth base UUID, so 0x180D gives
    /// 0000180d-0000-1000-8000-00805f9b34fb.
    /// </summary>
    static Guid Uuid(ushort id) => new Guid($"0000{id:x4}-0000-1000-8000-00805f9b34fb");

    static async Task<int> Main(string[] args)
    {
        // Given values are parsed culture-independently, and the defaults fill only the missing
        // tail: with the args "90 200" the input is 90, 200, 85, 30.
        float[] input = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).Concat(new[] { 72f, 150f, 85f, 30f }.Skip(args.Length)).ToArray();
        byte heartRate = (byte)input[0];
        short power = (short)input[1];
        float cadence = input[2], speedKmh = input[3];

        var strap = new Peripheral(0x00A1B2C3D4E5, "Demo HR Strap", Uuid(0x180D));
        var hrMeasurement = strap.AddService(Uuid(0x180D)).AddCharacteristic(Uuid(0x2A37), GattCharacteristicProperties.Notify);

        var bike = new Peripheral(0x00A1B2C3D4E6, "Demo Smart Trainer", Uuid(0x1826));
        var ftms = bike.AddService(Uuid(0x1826));
        ftms.AddCharacteristic(Uuid(0x2ACC), GattCharacteristicProperties.Read, new byte[] { 0x02, 0x40, 0x00, 0x00, 0x0E, 0x20, 0x00, 0x00 });
        var bikeData = ftms.AddCharacteristic(Uuid(0x2AD2), GattCharacteristicProperties.Notify);
        var controlPoint = ftms.AddCharacteristic(Uuid(0x2AD9), GattCharacteristicProperties.Write | GattCharacteristicProperties.Indicate);
        // Answers each write with an FTMS response indication: 0x80, the request's opcode, then
        // result 0x01, success.
        controlPoint.Written += command => controlPoint.Notify(new byte[] { 0x80, command[0], 0x01 });

        Radio.Add(strap);
        Radio.Add(bike);

        BLE_Receiver.LogLevel = Log.LogLevels.Warning;
        BLE_Receiver.AddDevice(0x78, 0);
        BLE_Receiver.AddDevice(0x11, 0);
        int connected = 0;
        BLE_Receiver.DeviceConnectedEvent += d => { Interlocked.Increment(ref connected); Console.WriteLine($"Connected    {d.Name} {d.AddressString}"); };
        BLE_Receiver.DeviceDisconnectedEvent += d => Console.WriteLine($"Disconnected {d.Name} {d.AddressString}");
        BLE_Receiver.SportChangeEvent += s => Console.WriteLine($"Sport        {s}");
        BLE_Receiver.HeartRateChangeEvent += (d, s, hr, energy, rr) => Console.WriteLine($"Heart rate   {hr} bpm from {d.DeviceName}");
        BLE_Receiver.PowerChangeEvent += (d, s, w) => Console.WriteLine($"Power        {w} W from {d.DeviceName}");
        BLE_Receiver.CadenceChangeEvent += (d, s, rpm) => Console.WriteLine($"Cadence      {rpm} rpm from {d.DeviceName}");
        BLE_Receiver.SpeedChangeEvent += (d, s, mps) => Console.WriteLine($"Speed        {mps:0.00} m/s from {d.DeviceName}");

        await BLE_Receiver.Start();
        if (!SpinWait.SpinUntil(() => connected == 2, 5000))
        {
            Console.WriteLine("The stand-in devices did not connect");
            return 1;
        }

        // Flags 0x00 mean the heart rate follows as a single byte.
        hrMeasurement.Notify(new byte[] { 0x00, heartRate });
        // Flags 0x44 announce that cadence and power follow the speed. Speed is in 0.01 km/h units
        // and cadence in 0.5 rpm units, so 30 km/h becomes 3000 and 85 rpm becomes 170.
        var indoorBikeData = new byte[] { 0x44, 0x00 }
            .Concat(BitConverter.GetBytes((ushort)(speedKmh * 100)))
            .Concat(BitConverter.GetBytes((ushort)(cadence * 2)))
            .Concat(BitConverter.GetBytes(power)).ToArray();
        bikeData.Notify(indoorBikeData);

        await BLE_Receiver.SetPowerTarget(power);
        Console.WriteLine($"Control point received {BitConverter.ToString(controlPoint.Writes.Last())} for SetPowerTarget({power})");

        BLE_Receiver.Close();
        Radio.Clear();
        return 0;
    }
}
