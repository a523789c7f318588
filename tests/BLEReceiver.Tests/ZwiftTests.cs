/*
 * Tests that drive simulated Zwift peripherals (a hub, a Click and a Ride) through the receiver,
 * check what the receiver writes to each peer's control point, and check the riding, key, steering
 * and braking events it raises. Messages in both directions are one id byte followed by a protobuf
 * body. Message builds these frames and LastHubCommand parses them back. ConnectAsync, WaitUntil,
 * Hex and the recorded event lists come from the ReceiverTest base. The last two tests check the
 * service factory's choice of class by UUID and model, and the pool of crypto contexts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ble.Devices;
using Ble.Devices.Services;
using BleStandIn;
using BLEReceiver.Ble.Devices.Services.Protobuf.Zwift;
using BLEReceiver.Crypto;
using Google.Protobuf;
using Windows.Devices.Bluetooth;
using Xunit;

namespace BLEReceiver.Tests
{
    public class ZwiftTests : ReceiverTest
    {
        /// <summary>
        /// Sensors.Uuid expands this 16-bit value to a full UUID. The Ride controllers and the
        /// 16-bit hub case in the factory test use this UUID.
        /// </summary>
        static readonly Guid Zwift16bit = Sensors.Uuid(0xFC82);

        /// <summary>
        /// For example, id 0x03 with a HubRidingData gives 0x03 followed by that message's protobuf
        /// bytes.
        /// </summary>
        static byte[] Message(byte id, IMessage message) => new[] { id }.Concat(message.ToByteArray()).ToArray();

        /// <summary>
        /// Takes the newest control point write, requires its id byte to be 0x04 and parses the
        /// rest as a HubCommand. With no writes at all, Last throws and the test fails.
        /// </summary>
        static HubCommand LastHubCommand(ZwiftPeer peer)
        {
            var write = peer.ControlPoint.Writes.Last();
            Assert.Equal(0x04, write[0]);
            return HubCommand.Parser.ParseFrom(write, 1, write.Length - 1);
        }

        [Fact]
        public async Task HubReportsRidingDataAndTakesCommandsOnTheZwiftService()
        {
            // The hub offers both the fitness machine service 0x1826 and the Zwift service. The
            // FTMS control point is kept so the test can show that commands never go there.
            var hub = Sensors.FitnessMachine(0xD10000000001, false, out _, out var ftmsControlPoint, null, Sensors.Uuid(0x1826), Sensors.ZwiftService);
            var peer = new ZwiftPeer(hub.AddService(Sensors.ZwiftService), false);
            BLE_Receiver.AddDevice(0x11, 0);

            await ConnectAsync(hub);
            // Connecting makes exactly these two writes, in this order, before any data is sent.
            Assert.Equal(new[] { "52-69-64-65-4F-6E", "00-08-00" }, peer.ControlPoint.Writes.Select(Hex));
            peer.Send(Message(0x03, new HubRidingData { Power = 180, Cadence = 85, SpeedX100 = 3050, HR = 142 }));

            Assert.Contains((short)180, Powers);
            Assert.Contains((byte)85, Cadences);
            // SpeedX100 3050 is read as 30.50 km/h, which is about 8.472 m/s after dividing by
            // 3.6. Single also requires that exactly one speed event was raised.
            Assert.Equal(30.5f / 3.6f, Speeds.Single(), 3);
            Assert.Equal((ushort)142, HeartRates.Single().HeartRate);

            int ftmsWrites = ftmsControlPoint.Writes.Count;
            await BLE_Receiver.SetSimulationParameters(4.25f, 0.004f, 0.51f, 2.5f, 0.75f);
            // Scaling: incline 4.25 gives 425, wind 2.5 gives 250, Crr 0.004 times 100000 gives
            // 400, and 0.51 times 0.75 times 10000 gives CWa 3825.
            Assert.Equal(new HubCommand { Simulation = new SimulationParam { InclineX100 = 425, Wind = 250, Crr = 400, CWa = 3825 } }, LastHubCommand(peer));
            int writes = peer.ControlPoint.Writes.Count;
            await BLE_Receiver.SetSimulationParameters(4.25f, 0.004f, 0.51f, 2.5f, 0.75f);
            // Sending the same parameters a second time makes no new write.
            Assert.Equal(writes, peer.ControlPoint.Writes.Count);

            await BLE_Receiver.SetPowerTarget(220);
            Assert.Equal(new HubCommand { PowerTarget = 220 }, LastHubCommand(peer));
            BLE_Receiver.SetWeight(75f, 9.5f);
            // Both weights are sent times 100: 75 kg gives 7500 and 9.5 kg gives 950.
            Assert.Equal(new HubCommand { Physical = new PhysicalParam { RiderWeightx100 = 7500, BikeWeightx100 = 950 } }, LastHubCommand(peer));
            await BLE_Receiver.SetGearRatio(2.75f);
            // The gear ratio is sent times 10000, so 2.75 gives 27500.
            Assert.Equal(new HubCommand { Physical = new PhysicalParam { GearRatioX10000 = 27500 } }, LastHubCommand(peer));
            // None of the commands above reached the FTMS control point.
            Assert.Equal(ftmsWrites, ftmsControlPoint.Writes.Count);
            Assert.Equal(0x80, BLE_Receiver.FitnessMachineDeviceInfo.CapabilitiesMap & 0x80);
        }

        [Fact]
        public async Task ClickKeysArriveEncrypted()
        {
            // The Click uses model 0x09 on the 128-bit Zwift service.
            var click = Sensors.ZwiftController(0xD20000000001, "Zwift Click", Sensors.ZwiftService, 0x09, true, out var peer);
            BLE_Receiver.AddDevice(0x10, 0);

            await ConnectAsync(click);
            // After connecting, the receiver writes one 72-byte message and nothing else.
            Assert.Equal(72, peer.ControlPoint.Writes.Single().Length);
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.On, ButtonMinus = PlayButtonStatus.Off }));
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.Off, ButtonMinus = PlayButtonStatus.Off }));
            // A status shorter than 5 bytes is ignored, so the Click sends both buttons.
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.Off, ButtonMinus = PlayButtonStatus.On }));
            // Keeps the bytes the peer actually notified for the minus press, so they can be
            // replayed below.
            var minusPressed = peer.Notifications.Value;
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.Off, ButtonMinus = PlayButtonStatus.Off }));

            // Plus maps to ZC_Right_Shift and minus to ZC_Left_Shift, and each is raised once,
            // with false as the second value.
            Assert.Equal(new[] { ("ZC_Right_Shift", false), ("ZC_Left_Shift", false) }, KeyPresses.ToArray());
            Assert.Equal(new[] { "ZC_Right_Shift", "ZC_Left_Shift" }, KeyReleases.ToArray());

            // The same message again would press the key; with one tag byte flipped it raises nothing.
            minusPressed[^1] ^= 0x01;
            // Replays the altered frame straight through the notification characteristic, without
            // going through Send.
            peer.Notifications.Notify(minusPressed);
            Assert.Equal(2, KeyPresses.Count);

            // A hub that connects later, with no key exchange of its own, leaves the Click's keys
            // alone; a filtered Click's keys raise nothing.
            var hub = Sensors.FitnessMachine(0xD20000000002, false, out _, out _, null, Sensors.Uuid(0x1826), Sensors.ZwiftService);
            new ZwiftPeer(hub.AddService(Sensors.ZwiftService), false);
            BLE_Receiver.AddDevice(0x11, 0);
            await ConnectAsync(hub);
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.On, ButtonMinus = PlayButtonStatus.Off }));
            // The third press shows that connecting the hub did not disturb decoding of the
            // Click's messages.
            Assert.Equal(3, KeyPresses.Count);
            // Filtering device type 0x10 under index 5 returns true. The release that follows is
            // dropped, so the release count stays at 2.
            Assert.True(BLE_Receiver.FilterDevice(5, 0x10));
            peer.Send(Message(0x37, new ClickKeyPadStatus { ButtonPlus = PlayButtonStatus.Off, ButtonMinus = PlayButtonStatus.Off }));
            Assert.Equal(2, KeyReleases.Count);
            // Clears the filter again before the device info is read.
            BLE_Receiver.FilterDevice(5, 0);
            var info = BLE_Receiver.KeyPadDeviceInfo;
            Assert.True(info.Present);
            Assert.Equal((byte)0x10, info.DeviceType);
        }

        [Fact]
        public async Task RideKeysSteeringBrakingAndHaptics()
        {
            var ride = Sensors.ZwiftController(0xD30000000001, "Zwift Ride", Zwift16bit, 0x07, false, out var peer);
            BLE_Receiver.AddDevice(0x10, 0);

            await ConnectAsync(ride);
            var writes = peer.ControlPoint.Writes.ToArray();
            // The second write matches the hub's second handshake write. The third write is a
            // PlayCommand with id 0x12.
            Assert.Equal("00-08-00", Hex(writes[1]));
            Assert.Equal(0x12, writes[2][0]);
            // The connect sequence ends with haptic pattern 0x48.
            Assert.Equal(0x48u, PlayCommand.Parser.ParseFrom(writes[2], 1, writes[2].Length - 1).CommandContents.CommandParameters.HapticPattern);

            foreach (var button in new[] { RideButtonMask.ABtn, RideButtonMask.ShftUpLBtn })
            {
                // ButtonMap is active-low: a cleared bit means the button is pressed, and
                // uint.MaxValue means every button is released.
                peer.Send(Message(0x23, new RideKeyPadStatus { ButtonMap = ~(uint)button }));
                peer.Send(Message(0x23, new RideKeyPadStatus { ButtonMap = uint.MaxValue }));
            }
            Assert.Equal(new[] { ("ZR_A", false), ("ZR_Left_Shift_Up", false) }, KeyPresses.ToArray());
            Assert.Equal(new[] { "ZR_A", "ZR_Left_Shift_Up" }, KeyReleases.ToArray());

            // The first reading from each side follows a message from the other side.
            foreach (var (location, value) in new[] { (RideAnalogLocation.Right, 60), (RideAnalogLocation.Down, 40), (RideAnalogLocation.Left, -50), (RideAnalogLocation.Left, -100) })
            {
                var analog = new RideKeyPadStatus { ButtonMap = uint.MaxValue };
                analog.AnalogButton.Add(new RideAnalogKeyPress { Location = location, AnalogValue = value });
                peer.Send(Message(0x23, analog));
            }

            // The angle is the raw value times 0.35: 60 gives 21, -50 gives -17.5 and -100 gives
            // -35. The raw value is kept alongside the angle, and angles are rounded to 3 decimals
            // for the comparison.
            Assert.Equal(new[] { (21f, 60), (-17.5f, -50), (-35f, -100) }, Steers.Select(s => ((float)Math.Round(s.Angle, 3), s.Raw)));
            // The Down reading of 40 becomes a brake value of 40 rather than a steering event.
            Assert.Equal(new byte[] { 40 }, Brakes.ToArray());

            await BLE_Receiver.SetHapticFeedback(0x1E);
            var play = new PlayCommand { CommandContents = new PlayCommandContents { CommandParameters = new PlayCommandParameters { HapticPattern = 0x1E, Param1 = 2, Param2 = 0 } } };
            // Compared byte for byte, so the id, the pattern 0x1E and both parameters (2 and 0)
            // must all match.
            Assert.Equal(Hex(Message(0x12, play)), Hex(peer.ControlPoint.Writes.Last()));

            // Counts the 0x12 writes whose haptic pattern equals the given value.
            int Patterns(uint pattern) => peer.ControlPoint.Writes.Count(w => w[0] == 0x12 && PlayCommand.Parser.ParseFrom(w, 1, w.Length - 1).CommandContents.CommandParameters.HapticPattern == pattern);
            await BLE_Receiver.SetRoadFeel(RoadFeel.Smooth, 0, 8f);
            Thread.Sleep(300);
            // Smooth road at intensity 0 writes no pattern-0 haptics within 300 ms.
            Assert.Equal(0, Patterns(0));
            await BLE_Receiver.SetRoadFeel(RoadFeel.Brick, 50, 8f);
            // Brick at intensity 50 and 8 m/s repeats pattern 0x43 on its own, with no further
            // calls.
            WaitUntil(() => Patterns(0x43) >= 3, "brick pattern repeats");
            await BLE_Receiver.SetRoadFeel(RoadFeel.Smooth, 0, 8f);
            Thread.Sleep(300);
            int afterSmooth = Patterns(0x43);
            Thread.Sleep(600);
            // Once Smooth is set again and 300 ms have passed, no further brick writes appear over
            // the next 600 ms.
            Assert.Equal(afterSmooth, Patterns(0x43));

            // Concrete plates while stopped, then at 10 m/s: a click every 6 m resumes.
            await BLE_Receiver.SetRoadFeel(RoadFeel.ConcretePlates, 50, 0f);
            await BLE_Receiver.SetRoadFeel(RoadFeel.ConcretePlates, 50, 10f);
            // The longer 8000 ms wait allows for several 6 m intervals at 10 m/s before the check.
            WaitUntil(() => Patterns(0x45) >= 3, "plates pattern repeats", 8000);

            // The keypad capability bit 0x01 is set, and the Ride is reported as both a steering
            // and a braking device.
            Assert.Equal(0x01, BLE_Receiver.KeyPadDeviceInfo.CapabilitiesMap & 0x01);
            Assert.True(BLE_Receiver.SteeringDeviceInfo.Present);
            Assert.True(BLE_Receiver.BrakingDeviceInfo.Present);
        }

        /// <summary>
        /// An identical notification only checks for a long press; parsed again, it would move the
        /// analog key and raise a second steering event.
        /// </summary>
        [Fact]
        public async Task RepeatedNotificationIsNotANewStatus()
        {
            var ride = Sensors.ZwiftController(0xD30000000002, "Zwift Ride", Zwift16bit, 0x08, false, out var peer);
            BLE_Receiver.AddDevice(0x10, 0);

            await ConnectAsync(ride);
            var steer = new RideKeyPadStatus { ButtonMap = uint.MaxValue };
            steer.AnalogButton.Add(new RideAnalogKeyPress { Location = RideAnalogLocation.Left, AnalogValue = -30 });
            peer.Send(Message(0x23, steer));
            // Both sends carry identical bytes, so only the first one produces a steering event.
            peer.Send(Message(0x23, steer));

            Assert.Single(Steers);
        }

        [Fact]
        public async Task ServiceFactoryPicksTheZwiftClassByModel()
        {
            var peripheral = new Peripheral(0xD40000000001, "Zwift", Sensors.ZwiftService);
            // The services are added in the order of this array, and the indices used by Created
            // below follow that order. Each service gets a readable 0x2A00 characteristic.
            foreach (var uuid in new[] { Sensors.ZwiftService, Zwift16bit, Sensors.Uuid(0x1826), Sensors.Uuid(0x1234) })
                peripheral.AddService(uuid).AddCharacteristic(Sensors.Uuid(0x2A00), Sensors.Read);
            Radio.Add(peripheral);
            var services = (await (await BluetoothLEDevice.FromBluetoothAddressAsync(0xD40000000001)).GetGattServicesAsync()).Services;

            // Builds a BLEBaseDevice with the given model and asks the factory for a service
            // object. The null-conditional makes this return null when no class fits.
            Type Created(int service, byte model) => ServiceFactory.CreateServiceInstance(services[service], new BLEBaseDevice(DeviceFactory.SensorDeviceType.CTRLS, "Zwift", model))?.GetType();

            Assert.Equal(typeof(ZwiftHubService), Created(0, 1));
            // The same model 1 gets a different hub class on the 16-bit UUID than on the 128-bit
            // one.
            Assert.Equal(typeof(ZwiftHubService16bit), Created(1, 1));
            Assert.Equal(typeof(ZwiftClickService), Created(0, 9));
            Assert.Equal(typeof(BLEReceiver.Ble.Devices.Services.ZwiftRideService), Created(1, 7));
            Assert.Equal(typeof(BLEReceiver.Ble.Devices.Services.ZwiftRideService), Created(1, 8));
            // On the 0x1826 service, the standard FTMS class is chosen even for the Click's model
            // 9.
            Assert.Equal(typeof(FTMService), Created(2, 9));
            // An unrecognised service UUID yields no instance at all.
            Assert.Null(Created(3, 1));
        }

        [Fact]
        public void CryptoContextsEncryptDecryptAndRunOut()
        {
            byte a = BLECryptoWrapper.GetDeviceCryptoContext();
            byte b = BLECryptoWrapper.GetDeviceCryptoContext();
            try
            {
                var plain = new byte[] { 0x37, 0x08, 0x00, 0x10, 0x01 };
                var cipher = new byte[plain.Length + 8];
                // Before any public keys have been exchanged, Encrypt fails and returns -1.
                Assert.Equal(-1, BLECryptoWrapper.Encrypt(a, plain, plain.Length, cipher));

                var keyA = new byte[65];
                var keyB = new byte[65];
                Assert.True(BLECryptoWrapper.GetLocalPublicKeyMaterial(a, keyA, keyA.Length));
                Assert.True(BLECryptoWrapper.GetLocalPublicKeyMaterial(b, keyB, keyB.Length));
                Assert.True(BLECryptoWrapper.SetRemotePublicKeyMaterial(a, keyB, keyB.Length));
                // Each context receives the other context's 65-byte public key.
                Assert.True(BLECryptoWrapper.SetRemotePublicKeyMaterial(b, keyA, keyA.Length));

                // The ciphertext is the plaintext length plus 8 bytes.
                Assert.Equal(plain.Length + 8, BLECryptoWrapper.Encrypt(a, plain, plain.Length, cipher));
                var decrypted = new byte[plain.Length];
                // Context a decrypts its own ciphertext back to the 5 plaintext bytes.
                Assert.Equal(plain.Length, BLECryptoWrapper.Decrypt(a, cipher, cipher.Length, decrypted));
                Assert.Equal(plain, decrypted);

                cipher[5] ^= 0x01;
                // With one byte flipped, Decrypt returns zero or less instead of the plaintext
                // length.
                Assert.True(BLECryptoWrapper.Decrypt(a, cipher, cipher.Length, decrypted) <= 0);

                // Takes contexts until the sentinel 255 comes back, which means none are left;
                // this is capped at 255 attempts.
                var taken = Enumerable.Range(0, 255).Select(_ => BLECryptoWrapper.GetDeviceCryptoContext()).TakeWhile(id => id != 255).ToList();
                Assert.Equal((byte)255, BLECryptoWrapper.GetDeviceCryptoContext());
                BLECryptoWrapper.FreeDeviceCryptoContext(taken[0]);
                // A freed id is handed out again by the next request.
                Assert.Equal(taken[0], BLECryptoWrapper.GetDeviceCryptoContext());
                taken.ForEach(BLECryptoWrapper.FreeDeviceCryptoContext);
            }
            finally
            {
                // Runs even when an assertion fails, so the two contexts taken at the start go
                // back to the pool.
                BLECryptoWrapper.FreeDeviceCryptoContext(a);
                BLECryptoWrapper.FreeDeviceCryptoContext(b);
            }
        }
    }
}
