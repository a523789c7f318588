/*
 * Adapts a Zwift Ride controller to the keypad, steering, braking and haptic interfaces, using the
 * messaging in ZwiftBaseService. Changed-status messages go from the base class into the nested
 * key pad, which decodes a protobuf body into button and analog key states. The key press and
 * release handlers then raise steering or braking measurement events, and the SteerRawValue and
 * BrakingForce getters read the analog keys on the side chosen by RightPad. After the handshake
 * the service requests device information and plays a connection vibration. Road feel runs a
 * background loop that replays a haptic pattern at an interval set by the surface, reading the
 * current pattern and delay from shared fields on every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using BLEReceiver.Ble.Devices.Services.Protobuf.Zwift;
using Ble.Devices.Services;
using static Ble.Devices.Services.GamePadKeyMap;

namespace BLEReceiver.Ble.Devices.Services
{
    class ZwiftRideService : ZwiftBaseService, IKeyPadService, IBikeSteeringService, IBikeBrakingService, IHapticFeedbackService
    {
        private const float MAX_ANGLE_VALUE = 35;
        /// <summary>
        /// Cancels the road-feel loop. It is replaced each time a new loop starts and is cancelled
        /// by a Smooth surface and by Dispose.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Token of _tokenSource, which the loop checks on every pass and passes to its delay.
        /// </summary>
        private CancellationToken _token;
        /// <summary>
        /// Non-null while a road-feel loop counts as running; SetRoadFeel uses it to decide whether
        /// to start a loop or cancel one.
        /// </summary>
        private Task _taskRoadFeel;
        /// <summary>
        /// SetRoadFeel writes this pattern and the delay below, and the running loop reads both on
        /// each pass. A change therefore takes effect once the current delay ends.
        /// </summary>
        private HapticPattern _currentHapticValue;
        private int _currentRoadFeelDelay;

        public GamePadKeyMap KeyMap => ZwiftKeyMap;

        public bool IsKeyMapValid => true;

        protected override bool EncryptedProtocol => false;

        public override Guid ServiceUuid => ServiceFactory.Zwift16bit_UUID;

        /// <summary>
        /// The raw value is treated as a percentage of MAX_ANGLE_VALUE: 50 gives 35 * 0.5 = 17.5,
        /// and -100 gives -35.
        /// </summary>
        public float SteerAngle => MAX_ANGLE_VALUE * (SteerRawValue / 100f);

        /// <summary>
        /// Only one side reports steering. With RightPad set, only a positive right joystick value
        /// counts; otherwise only a negative left joystick value counts, and anything else reads as
        /// 0. For example, the right side with AnalogValue -20 returns 0.
        /// </summary>
        public int SteerRawValue
        {
            get
            {
                int steering = 0;

                if (ZwiftKeyMap.RightPad)
                {
                    var key = KeyMap.GetKeyByName("ZR_Right_Joy");
                    if (key != null && key.AnalogValue > 0)
                        steering = key.AnalogValue;
                }
                else
                {
                    var key = KeyMap.GetKeyByName("ZR_Left_Joy");
                    if (key != null && key.AnalogValue < 0)
                        steering = key.AnalogValue;
                }

                return steering;
            }
        }

        public bool IsSteeringValid => true;

        /// <summary>
        /// Reads Extra_Joy1 when the last active key was on the right pad and Extra_Joy2 otherwise,
        /// and a missing key gives 0. The value is cast to byte, so it is only meaningful within
        /// 0..255.
        /// </summary>
        public byte BrakingForce
        {
            get
            {
                byte braking = 0;
                var key = ZwiftKeyMap.RightPad ? KeyMap.GetKeyByName("ZR_Extra_Joy1") : KeyMap.GetKeyByName("ZR_Extra_Joy2");
                if (key != null)
                    braking = (byte)key.AnalogValue;

                return braking;
            }
        }

        public bool IsBrakingValid => true;

        /// <summary>
        /// Button ids 0x00..0x11 are bit positions in the status ButtonMap. Analog ids are 0x20
        /// plus the reported location, and each analog id plus 4 is its paired button.
        /// </summary>
        internal class ZwiftRideKeyPad : GamePadKeyMap
        {
            /// <summary>
            /// SetKeyStatus sets this from the last analog key it handled, and the steering and
            /// braking getters read it to pick a side.
            /// </summary>
            public bool RightPad { get; private set; }

            private readonly List<byte> RightPadKeyIds;

            public ZwiftRideKeyPad()
            {
                AddKey(0x00, "ZR_LeftArrow");
                AddKey(0x01, "ZR_UpArrow");
                AddKey(0x02, "ZR_RightArrow");
                AddKey(0x03, "ZR_DownArrow");

                AddKey(0x04, "ZR_A");
                AddKey(0x05, "ZR_B");
                AddKey(0x06, "ZR_Y");
                AddKey(0x08, "ZR_Z");

                AddKey(0x09, "ZR_Left_Shift_Up");
                AddKey(0x0A, "ZR_Left_Shift_Down");
                AddKey(0x0B, "ZR_Left_PowerUp");
                AddKey(0x0C, "ZR_Left_On");

                AddKey(0x0D, "ZR_Right_Shift_Up");
                AddKey(0x0E, "ZR_Right_Shift_Down");
                AddKey(0x10, "ZR_Right_PowerUp");
                AddKey(0x11, "ZR_Right_On");

                AddKey(0x20, "ZR_Left_Joy", true);
                AddKey(0x21, "ZR_Right_Joy", true);
                AddKey(0x22, "ZR_Extra_Joy1", true);
                AddKey(0x23, "ZR_Extra_Joy2", true);

                AddKey(0x24, "ZR_Right_Joy_Btn");
                AddKey(0x25, "ZR_Left_Joy_Btn");
                AddKey(0x26, "ZR_Extra_Joy1_Btn");
                AddKey(0x27, "ZR_Extra_Joy2_Btn");

                RightPadKeyIds = new List<byte> { 0x04, 0x05, 0x06, 0x08, 0x0D, 0x0E, 0x0F, 0x10, 0x21, 0x24 };
            }

            protected override void SetKeyStatus(byte[] rawKeyMap)
            {
                // Only messages whose first byte is 0x23 carry key status, and everything after
                // that byte is the protobuf body.
                if (rawKeyMap[0] != 0x23)
                    return;

                RideKeyPadStatus keyPadStatus = RideKeyPadStatus.Parser.ParseFrom(rawKeyMap, 1, rawKeyMap.Length - 1);

                byte keyId = 0;
                // Covers ids 0 to 0x13, and ids with no key, such as 0x07, are skipped. A clear
                // bit in ButtonMap means pressed, hence the inversion: 0xFFFFFFFE inverts to 0x1,
                // which marks only key 0 pressed.
                for (keyId = 0; keyId < 0x14; keyId++)
                {
                    if (PadKeys.ContainsKey(keyId))
                    {
                        PadKeys[keyId].DisabledAsButton = false;
                        uint map = ~keyPadStatus.ButtonMap;
                        PadKeys[keyId].Pressed = ((map & (1 << keyId)) != 0);
                    }
                }

                // Analog entries are handled in order until the first one with a non-zero value,
                // and entries after it keep their previous values. Locations 0..3 map to ids
                // 0x20..0x23, the only analog ids defined.
                foreach (var analogSteering in keyPadStatus.AnalogButton.ToList())
                {
                    keyId = (byte)(0x20 + analogSteering.Location);
                    // Marks the analog key as a measurement source, so its press reports steering
                    // or braking through the service's handlers.
                    PadKeys[keyId].DisabledAsButton = true;
                    int value = analogSteering.AnalogValue;

                    // A left joystick pushed positive, a right joystick pushed negative, or any
                    // zero value acts as a button instead. The analog key stops being a
                    // measurement source, and its paired id keyId + 4 gets its analog value
                    // cleared and is pressed while the value is non-zero. Example: location 1 with
                    // value -30 gives id 0x21, which presses 0x25.
                    if ((keyId == 0x20 && value > 0) || (keyId == 0x21 && value < 0) || value == 0)
                    {
                        PadKeys[keyId].DisabledAsButton = false;
                        PadKeys[(byte)(keyId + 4)].DisabledAsButton = false;
                        PadKeys[(byte)(keyId + 4)].AnalogValue = 0;
                        PadKeys[(byte)(keyId + 4)].Pressed = (value != 0);
                    }

                    PadKeys[keyId].AnalogValue = value;
                    // Set before Pressed, whose key press raises the steering or braking reading
                    // that RightPad picks the side of.
                    RightPad = RightPadKeyIds.Contains(keyId);
                    PadKeys[keyId].Pressed = (value != 0);

                    // Breaking here leaves keyId on the pressed key, so RightPad below reflects
                    // that key.
                    if (PadKeys[keyId].Pressed)
                        break;
                }

                // With no analog entries, keyId is still 0x14 from the button loop, which is not a
                // right-pad id, so RightPad becomes false. If no entry was pressed, it reflects
                // the last entry handled.
                RightPad = RightPadKeyIds.Contains(keyId);
            }
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so the constructor can subscribe
        /// to this object's events.
        /// </summary>
        private ZwiftRideKeyPad ZwiftKeyMap = new ZwiftRideKeyPad();

        public ZwiftRideService()
        {
            // Key pad events drive the measurement notifications, and base-class status events
            // drive the key pad.
            ZwiftKeyMap.OnPadKeyPress += HandleKeyPadKeyPress;
            ZwiftKeyMap.OnPadKeyRelease += HandleKeyPadKeyRelease;

            StatusUnchangedEvent += HandleButtonStatusUnchanged;
            StatusChangedEvent += HandleButtonStatusChanged;
            HandshakeExchangeCompleteEvent += HandleHandshakeExchangeCompleted;
        }

        public override Task Start(CancellationToken cancel)
        {
            return base.Start(cancel);
        }

        public override void Dispose()
        {
            ZwiftKeyMap.OnPadKeyPress -= HandleKeyPadKeyPress;
            ZwiftKeyMap.OnPadKeyRelease -= HandleKeyPadKeyRelease;

            StatusUnchangedEvent -= HandleButtonStatusUnchanged;
            StatusChangedEvent -= HandleButtonStatusChanged;
            // Stops a running road-feel loop; the null check covers the case where no loop was
            // ever started.
            _tokenSource?.Cancel();

            base.Dispose();
        }

        /// <summary>
        /// The info request is awaited before the connection vibration, so the two commands go out
        /// in that order.
        /// </summary>
        private async void HandleHandshakeExchangeCompleted()
        {
            await SendRequestInfoCommand();
            await SendHapticFeedbackCommand(HapticPattern.Connection);
        }

        /// <summary>
        /// Unchanged status only advances long-press timing in the key map.
        /// </summary>
        private void HandleButtonStatusUnchanged(byte[] plainMessage)
        {
            ZwiftKeyMap.CheckLongPress();
        }

        private void HandleButtonStatusChanged(byte[] plainMessage)
        {
            ZwiftKeyMap.UpdateKeyStatus(plainMessage);
        }

        /// <summary>
        /// Only analog keys acting as measurement sources raise events: ids 0x20 and 0x21 report
        /// steering, and 0x22 and 0x23 report braking. Plain button presses raise nothing here.
        /// </summary>
        private void HandleKeyPadKeyPress(GamePadKey key, bool longPress)
        {
            if (key.Analog && key.DisabledAsButton)
            {
                if (key.Id == 0x20 || key.Id == 0x21)
                    FireMeasurementChangedEvent(typeof(IBikeSteeringService));
                else if (key.Id == 0x22 || key.Id == 0x23)
                    FireMeasurementChangedEvent(typeof(IBikeBrakingService));
            }
        }

        /// <summary>
        /// Mirrors the press handler, so consumers also see the reading when the key is released.
        /// </summary>
        private void HandleKeyPadKeyRelease(GamePadKey key, long duration)
        {
            if (key.Analog && key.DisabledAsButton)
            {
                if (key.Id == 0x20 || key.Id == 0x21)
                    FireMeasurementChangedEvent(typeof(IBikeSteeringService));
                else if (key.Id == 0x22 || key.Id == 0x23)
                    FireMeasurementChangedEvent(typeof(IBikeBrakingService));
            }
        }

        /// <summary>
        /// Values are sent as a single byte in PlayCommandParameters.HapticPattern;
        /// SetHapticFeedback's cast can also send unlisted values.
        /// </summary>
        public enum HapticPattern : int
        {
            None = 0x0,
            SNGL_XS_I5 = 0x01,
            SNGL_XS_I4 = 0x02,
            SNGL_XS_I3 = 0x03,
            SNGL_XS_I2 = 0x04,
            SNGL_XS_I1 = 0x05,
            SNGL_XS_I0 = 0x06,
            HORN_MT_I4 = 0x0D,
            HORN_MT_I3 = 0x0E,
            HORN_LT_I5 = 0x0F,
            HORN_XT_I5 = 0x10,
            DBL_ST_I5 = 0x1B,
            DBL_ST_I4 = 0x1C,
            DBL_ST_I3 = 0x1D,
            SNGL_ST_I4 = 0x1E,
            SNGL_ST_I3 = 0x1F,
            SNGL_ST_I3_2 = 0x20,
            SNGL_ST_I3_3 = 0x21,
            SNGL_ST_I3_4 = 0x22,
            SNGL_ST_I3_5 = 0x23,
            SNGL_ST_I2 = 0x24,
            DBL_XS_I5 = 0x25,
            DBL_XS_I4_2 = 0x26,
            SNGL_LT_I5 = 0x2F,
            SNGL_LT_I4 = 0x30,
            SNGL_LT_I3 = 0x31,
            SNGL_LT_I2 = 0x32,
            SNGL_LT_I1 = 0x33,
            ND_5_ST_I4 = 0x34,
            ND_5_ST_I3 = 0x35,
            ND_5_ST_I3_2 = 0x36,
            Long_and_Short_I5 = 0x3A,
            Long_and_Short_I4 = 0x3B,
            Long_and_Short_I3 = 0x3C,
            Long_and_Short_I2 = 0x3D,
            Long_and_Short_I1 = 0x3E,
            Long_and_Short_I0 = 0x3F,
            SNGL_XT_I5 = 0x40,
            SNGL_XT_I4 = 0x41,
            SNGL_XT_I3 = 0x42,
            SNGL_XT_I2 = 0x43,
            SNGL_XT_I1 = 0x44,
            SNGL_XT_I0 = 0x45,
            Decelerate_LT_I5 = 0x46,
            Decelerate_LT_I4 = 0x47,
            Connection = 0x48,
            Decelerate_ST_I4 = 0x49,
            Decelerate_XS_I4 = 0x4A,
            Decelerate_XS_I3 = 0x4B,
            Decelerate_XT_I3 = 0x4C,
            Decelerate_LT_I3 = 0x4D,
            Decelerate_ST_I3 = 0x4E,
            Decelerate_XXS_I3 = 0x51,
            Accelerate_XT_I5 = 0x52,
            Accelerate_LT_I5 = 0x53,
            Accelerate_MT_I5 = 0x55,
            Accelerate_ST_I5 = 0x56,
            Accelerate_XS_I5 = 0x57,
            Accelerate_XT_I4 = 0x58,
            Accelerate_LT_I4 = 0x59,
            Accelerate_MT_I4 = 0x5A,
            Accelerate_ST_I4 = 0x5B,
            Accelerate_XS_I4 = 0x5C,
            Accelerate_XXS_I4 = 0x5D,
            ToStop_LT_I3 = 0x5E,
            ToStop_MT_I3 = 0x5F,
            ToStop_ST_I3 = 0x60,
            ToStop_XS_I3 = 0x61,
            ToStop_XXS_I3 = 0x62,
            Decelerate_XT_I2 = 0x64,
            Decelerate_LT_I2 = 0x65,
            Decelerate_ST_I2 = 0x66,
            Decelerate_XS_I2 = 0x67,
            Decelerate_XXS_I2 = 0x68,
            Accelerate_XT_I2 = 0x6A,
            Accelerate_LT_I2 = 0x6B,
            Accelerate_MT_I2 = 0x6C,
            Accelerate_ST_I2 = 0x6D,
            Accelerate_XS_I2 = 0x6E,
            Accelerate_XXS_I2 = 0x6F,
            Accelerate_XT_I1 = 0x70,
            Accelerate_LT_I1 = 0x71,
            Accelerate_MT_I1 = 0x72,
            Accelerate_ST_I1 = 0x73,
            Accelerate_XS_I1 = 0x74,
            Accelerate_XXS_I1 = 0x75,
            Continuous_Horn_I6 = 0x76,
            SNGL_MT_I4 = 0x77,
            SNGL_MT_I3 = 0x78,
            SNGL_MT_I2 = 0x79,
            SNGL_MT_I1 = 0x7A,
            SNGL_MT_I0 = 0x7B,
        }

        /// <summary>
        /// SetRoadFeel looks up each surface here, and a surface missing from the table makes that
        /// Dictionary indexer throw KeyNotFoundException. Smooth maps to None, which SetRoadFeel
        /// treats as stop.
        /// </summary>
        private static Dictionary<RoadFeel, HapticPattern> RoadFeelToZwiftHaptic = new Dictionary<RoadFeel, HapticPattern>()
        {
            { RoadFeel.Smooth, HapticPattern.None },
            { RoadFeel.CrossTrainer, HapticPattern.DBL_ST_I5 },
            { RoadFeel.CattleGrid, HapticPattern.ND_5_ST_I3 },
            { RoadFeel.WoodBeams, HapticPattern.ND_5_ST_I4 },
            { RoadFeel.WoodBoards, HapticPattern.ND_5_ST_I3 },
            { RoadFeel.CobblestonesHard, HapticPattern.DBL_ST_I4 },
            { RoadFeel.CobblestonesSoft, HapticPattern.SNGL_XT_I4 },
            { RoadFeel.Brick, HapticPattern.SNGL_XT_I2 },
            { RoadFeel.ConcretePlates, HapticPattern.SNGL_XT_I0 },
            { RoadFeel.Belgian, HapticPattern.Long_and_Short_I4 }
        };

        public async Task<bool> SendRequestInfoCommand()
        {
            var request = new HubRequest() { DataId = 0x00 };
            // The command is the prefix byte 0x00 followed by the serialized HubRequest.
            byte[] full_cmd = new byte[] { 0x00 }.Concat(request.ToByteArray()).ToArray();

            Log.Debug("Sending Request for device information: " + BitConverter.ToString(full_cmd));

            return await SendCommand(full_cmd);
        }

        public async Task<bool> SendHapticFeedbackCommand(HapticPattern pattern)
        {
            // The pattern goes in as one byte with fixed Param1 0x02 and Param2 0x00, and the
            // serialized message is sent after a 0x12 prefix byte.
            var command = new PlayCommand()
            {
                CommandContents = new PlayCommandContents
                {
                    CommandParameters = new PlayCommandParameters()
                    {
                        HapticPattern = (byte)pattern,
                        Param1 = 0x02,
                        Param2 = 0x00
                    }
                }
            };

            byte[] cmd = command.ToByteArray();
            byte[] full_cmd = new byte[] { 0x12 }.Concat(cmd).ToArray();

            Log.Debug($"Sending Haptic command pattern {pattern}");

            return await SendCommand(full_cmd);
        }

        public async Task SetHapticFeedback(short feedbackValue, HapticPan pan)
        {
            // Sends only for these three pans, and any other value does nothing. The value is cut
            // to its low byte, so 0x148 plays 0x48 (Connection).
            if (pan == HapticPan.Right || pan == HapticPan.Left || pan == HapticPan.Both)
                await SendHapticFeedbackCommand((HapticPattern)(byte)feedbackValue);
        }

        public async Task SetRoadFeel(RoadFeel surface, byte intensity, float speed)
        {
            HapticPattern pattern = RoadFeelToZwiftHaptic[surface];
            int delay;

            // Speed is in m/s, as the km/h conversion in the log shows. For example, 10 m/s gives
            // 6 / 10 * 1000 = 600 ms, and 2 m/s gives 3000 ms.
            if (surface == RoadFeel.ConcretePlates)
            {
                // Delay between clicks is measured in distance not time.
                // Constant = 6m https://forums.tacxtraining.com/attachments/flatroad-pdf.29852/
                // Below 1 m/s, and when stopped, the clicks come every 6 s, so the running loop
                // still picks up a new speed.
                delay = (int)Math.Min((6f / speed) * 1000, 6000);
            }
            else if (surface == RoadFeel.CattleGrid)
                delay = 400;
            else if (surface == RoadFeel.CobblestonesHard || surface == RoadFeel.CobblestonesSoft)
                delay = 400;
            else if (surface == RoadFeel.Brick)
                delay = 250;
            else if (surface == RoadFeel.WoodBoards)
                delay = 500;
            else
                delay = 250;

            // Repeated calls with the same pattern and interval do nothing, so callers can report
            // every speed update without restarting the loop.
            if (pattern != _currentHapticValue || delay != _currentRoadFeelDelay)
            {
                _currentHapticValue = pattern;
                _currentRoadFeelDelay = delay;
                Log.Debug($"Setting road feel in ZP surface {surface}/{pattern} speed{(int)(speed * 3.6f)} kmh delay {_currentRoadFeelDelay}");

                // Only Smooth stops the loop, and it starts none. Any other surface starts a new
                // loop when none is running, and otherwise reuses the running one.
                if (_taskRoadFeel != null && surface == RoadFeel.Smooth)
                {
                    // The loop stops at its next check, or its pending delay ends with a
                    // cancellation exception. Clearing the task lets the next non-Smooth surface
                    // start a fresh loop.
                    _tokenSource.Cancel();
                    _taskRoadFeel = null;
                    // Logs None, because _currentHapticValue was already updated above.
                    Log.Debug($"Cancelling road feel in ZP surface {_currentHapticValue}");
                }
                else if (surface != RoadFeel.Smooth)
                {
                    if (_taskRoadFeel == null)
                    {
                        // A fresh source is needed because a cancelled one cannot be reset.
                        _tokenSource = new CancellationTokenSource();
                        _token = _tokenSource.Token;
                        _taskRoadFeel = LoopHapticFeedback();
                    }
                }
            }
        }

        /// <summary>
        /// The Task.Run task is returned without being awaited, so the outer task completes at once
        /// while the loop runs on the thread pool. Each pass sends the current pattern to both
        /// sides, then waits the current delay.
        /// </summary>
        private async Task<Task> LoopHapticFeedback()
        {
            return Task.Run(async () =>
            {
                while (!_token.IsCancellationRequested)
                {
                    // Checked again so that nothing is sent when cancellation arrives after the
                    // loop condition.
                    if (!_token.IsCancellationRequested)
                        await SetHapticFeedback((short)_currentHapticValue, HapticPan.Both);

                    await Task.Delay(_currentRoadFeelDelay, _token);
                }
            });
        }

        /// <summary>
        /// Decodes a protobuf base-128 varint from start: each byte adds its low 7 bits at the next
        /// 7-bit position, and a set high bit means another byte follows. Bytes 0xAC 0x02 give 0x2C
        /// + (0x02 &lt;&lt; 7) = 44 + 256 = 300. The buffer needs a byte with a clear high bit
        /// before its end, or indexing runs past it.
        /// </summary>
        private static uint ReadPBVarint(byte[] buffer, int start)
        {
            uint number = 0;
            int shift = 0;
            int idx = start;
            byte tmp;
            do
            {
                tmp = buffer[idx];
                number |= (uint)(tmp & 0x7f) << shift;
                shift += 7;
                idx++;
            }
            while ((tmp & 0x80) != 0);

            return number;
        }
    }
}
