using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ble.Interface;

namespace Ble.Devices.Services
{
    /// <summary>
    /// This service implements control over Indoor bikes
    /// and treadmills.
    /// </summary>
    class FTMService : BLEBaseService, IPowerService, ICadenceService, IHeartRateService, IFTMSControlService, IRunningService
    {
        private const string FITNESS_MACHINE_FEATURE_CHAR_UUID = "00002ACC-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_TREADMILL_DATA_CHAR_UUID = "00002ACD-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_INDOOR_BIKE_DATA_CHAR_UUID = "00002AD2-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_TRAINING_STATUS_CHAR_UUID = "00002AD3-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_SUPPORTED_RESISTANCE_LEVEL_CHAR_UUID = "00002AD6-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID = "00002AD9-0000-1000-8000-00805F9B34FB";
        private const string FITNESS_MACHINE_STATUS_CHAR_UUID = "00002ADA-0000-1000-8000-00805F9B34FB";


        private const string FITNESS_MACHINE_FEATURE_CHAR_NAME = "Fitness Machine Feature";
        private const string FITNESS_MACHINE_TREADMILL_DATA_CHAR_NAME = "Treadmill Data";
        private const string FITNESS_MACHINE_INDOOR_BIKE_DATA_CHAR_NAME = "Indoor Bike Data";
        private const string FITNESS_MACHINE_TRAINING_STATUS_CHAR_NAME = "Training Status";
        private const string FITNESS_MACHINE_SUPPORTED_RESISTANCE_LEVEL_CHAR_NAME = "Supported Resistance Level";
        private const string FITNESS_MACHINE_CONTROL_POINT_CHAR_NAME = "Fitness Machine Control Point";
        private const string FITNESS_MACHINE_STATUS_CHAR_NAME = "Fitness Machine Status";

        private const long COMMAND_RESPONSE_TIMEOUT_MS = 2000;
        private const int  MAX_NUMBER_OF_WRITE_FAILURES = 5;

        [Flags]
        public enum TreadmillDataFlags : ushort
        {
            InstantaneousSpeedPresent = 0x0001,
            AverageSpeedPresent = 0x0002,
            TotalDistancePresent = 0x0004,
            InclinationPresent = 0x0008,
            ElevationGainPresent = 0x0010,
            InstantaneousPacePresent = 0x0020,
            AveragePacePresent = 0x0040,
            ExtendedEnergyPresent = 0x0080,
            HeartRatePresent = 0x0100,
            MetabolicEquivalentPresent = 0x0200,
            ElapsedTimePresent = 0x0400,
            RemainingTimePresent = 0x0800,
            ForceOnBeltPresent = 0x1000
        }

        [Flags]
        public enum IndoorBikeDataFlags: ushort
        {
            InstantaneousSpeedPresent = 0x0001,
            AverageSpeedPresent = 0x0002,
            InstantaneousCadencePresent = 0x0004,
            AverageCandencePresent = 0x0008,
            TotalDistancePresent = 0x0010,
            ResistanceLevelPresent = 0x0020,
            InstantaneousPowerPresent = 0x0040,
            AveragePowerPresent = 0x0080,
            ExtendedEnergyPresent = 0x0100,
            HeartRatePresent = 0x0200,
            MetabolicEquivalentPresent = 0x0400,
            ElapsedTimePresent = 0x0800,
            RemainingTimePresent = 0x1000,
        }

        [Flags]
        public enum FitnessMachineFeatures: UInt32
        {
            AverageSpeedSupported = 0x00000001,
            CadenceSupported = 0x00000002,
            TotalDistanceSupported = 0x00000004,
            InclinationSupported = 0x00000008,
            ElevationGainSupported = 0x00000010,
            PaceSupported = 0x00000020,
            StepCountSupported = 0x00000040,
            ResistanceLevelSupported = 0x00000080,
            StrideCountSupported = 0x00000100,
            ExpendedEnergySupported = 0x00000200,
            HeartRateMeasurementSupported = 0x00000400,
            MetabolicEquivalentSupported = 0x00000800,
            ElapsedTimeSupported = 0x00001000,
            RemainingTimeSupported = 0x00002000,
            PowerMeasurementSupported = 0x00004000,
            ForceOnBeltSupported = 0x00008000,
            UserDataRetentionSupported = 0x00010000
        }

        [Flags]
        public enum TargetSettingsFeatures : UInt32
        {
            SpeedTargetSupported = 0x00000001,
            InclinationTargetSupported = 0x00000002,
            ResistanceTargetSupported = 0x00000004,
            PowerTargetSupported = 0x00000008,
            HeartRateTargetSupported = 0x00000010,
            ExpendedEnergyTargetSupported = 0x00000020,
            StepNumberTargetSupported = 0x00000040,
            StrideNumberTargetSupported = 0x00000080,
            DistanceTargetSupported = 0x00000100,
            TrainingTimeTargetSupported = 0x00000200,
            TimeIn2HeartZonesTargetSupported = 0x00000400,
            TimeIn3HeartZonesTargetSupported = 0x00000800,
            TimeIn5HeartZonesTargetSupported = 0x00001000,
            IndoorBikeSimulationParametersSupported = 0x00002000,
            WheelCircunferenceConfigurationSupported = 0x00004000,
            SpinDownControlSupported = 0x00008000,
            CadenceTargetSupported = 0x00010000
        }

        public enum Operations : byte
        {
            RequestControl = 0x00, //No Parameters
            Reset = 0x01, //No Parameters
            SetTargetSpeed = 0x02, //UINT16 – Unit is m/s with a resolution of 0.01
            SetTargetInclination = 0x03, //SINT16 - Unit is percent with a resolution of 0.1
            SetTargetResistanceLevel = 0x04, //UINT8 – Unitless with a resolution of 0.1
            SetTargetPower = 0x05, //UINT16 - Unit is watts with a resolution of 1
            SetTargetHeartRate = 0x06,
            Start = 0x07, //No Parameters
            Stop = 0x08, //Parameter UINT8 Value: 0x01 – Stop Value: 0x02 - Pause
            SetTargetExpendedEnergy = 0x09,//Kcal (UINT16)
            SetTargetSteps = 0x0A,
            SetTargetStrides = 0x0B,
            SetTargetDistance = 0x0C, //UINT24 unit is meter
            SetTargetTrainingTime = 0x0D, //UINT16 unit is second
            SetTarget2HRZones = 0x0E, //5 bytes
            SetTarget3HRZones = 0x0F, //7 bytes
            SetTarget5HRZones = 0x10,//11 bytes
            SetIndoorBikeSimulationParameters = 0x11,
            SetWheelCircumference = 0x12,
            SpinDownControl = 0x13,
            SetTargetCadence = 0x14
        }

        public enum ProcedureCompleteResults: byte
        {
            Success = 0x01,
            OpCodeNotSupported = 0x02,
            InvalidParameter = 0x03,
            OperationFailed = 0x04,
            ControlNotPermitted = 0x05

        }

        private FitnessMachineFeatures SupportedFeatures = 0;
        private TargetSettingsFeatures SupportedTargetSettingFeatures = 0;

        private UInt16 MinResistanceLevel;
        private UInt16 MaxResistanceLevel = 100;

        private long LastCommandTime = 0;

        private System.Timers.Timer _zeroCadenceTimer = null;
        private System.Timers.Timer _zeroSpeedTimer = null;
        private System.Timers.Timer _zeroPowerTimer = null;

        private int _writeErrorCount = 0;

        public override Guid ServiceUuid
        {
            get
            {
                return ServiceFactory.FTMS_UUID;
            }
        }

        public bool IsTreadMill { get; private set; }
        public bool IsIndoorBike { get; private set; }

        public short Power { get; private set; }
        public bool IsPowerValid { get => Power != -1; }

        public float Speed { get; private set; }
        public bool IsSpeedValid { get => Speed != -1; }

        public byte Cadence { get; private set; }
        public bool IsCadenceValid { get => Cadence != 255; }

        public UInt16 HeartRate { get; private set; }

        /// <summary>
        /// This service never supplies energy or RR interval, so both return 65535 and are always
        /// reported as invalid.
        /// </summary>
        public ushort Energy => 65535;

        public ushort RRInterval => 65535;

        public bool IsHeartRateValid => HeartRate != 65535;

        public bool IsEnergyValid => false;

        public bool IsRRIntervalValid => false;

        public bool IsCadenceSupported { 
            get => SupportedFeatures.HasFlag(FitnessMachineFeatures.CadenceSupported);
        }

        /// <summary>
        /// Speed support is taken from the AverageSpeedSupported bit, and supportSpeed sets that
        /// same bit.
        /// </summary>
        public bool IsSpeedSupported
        {
            get => SupportedFeatures.HasFlag(FitnessMachineFeatures.AverageSpeedSupported);
        }

        public bool IsPowerSupported
        {
            get => SupportedFeatures.HasFlag(FitnessMachineFeatures.PowerMeasurementSupported);
        }

        public bool IsHeartRateSupported
        {
            get => SupportedFeatures.HasFlag(FitnessMachineFeatures.HeartRateMeasurementSupported);
        }

        public bool HasNativeGearing => false;

        public float StrideLengthMeters => 0.0f;

        public bool IsStrideLengthValid => false;

        public FTMService()
        {
            // Sentinel values mark "no reading yet": -1 for power and speed, 255 for cadence. The
            // IsXValid properties test against exactly these values.
            Power = -1;
            Speed = -1.0f;
            Cadence = 255;

            AddSupportedCharUuid(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, new GotDataDelegate(OnFTMSControlPointResponse), FITNESS_MACHINE_CONTROL_POINT_CHAR_NAME, true);
            AddSupportedCharUuid(FITNESS_MACHINE_STATUS_CHAR_UUID, null, FITNESS_MACHINE_STATUS_CHAR_NAME, true);
            AddSupportedCharUuid(FITNESS_MACHINE_INDOOR_BIKE_DATA_CHAR_UUID, new GotDataDelegate(OnFTMSIndoorBikeDataReceived), FITNESS_MACHINE_INDOOR_BIKE_DATA_CHAR_NAME, true);
            AddSupportedCharUuid(FITNESS_MACHINE_TREADMILL_DATA_CHAR_UUID, new GotDataDelegate(OnFTMSTreadmillDataReceived), FITNESS_MACHINE_TREADMILL_DATA_CHAR_NAME, true);
        }

        public async override Task Start(CancellationToken cancel)
        {
            LastCommandTime = 0;

            // The features are read before base.Start, so the Is*Supported properties are set
            // before notifications begin arriving.
            byte[] data = await Read(FITNESS_MACHINE_FEATURE_CHAR_UUID);

            IsTreadMill = IsCharacteristicPresent(FITNESS_MACHINE_TREADMILL_DATA_CHAR_UUID);
            IsIndoorBike = IsCharacteristicPresent(FITNESS_MACHINE_INDOOR_BIKE_DATA_CHAR_UUID);

            if (IsTreadMill)
            {
                BLEReceiver.Log.Verbose("FTMService is a Treadmill");
            }

            if (IsIndoorBike)
            {
                BLEReceiver.Log.Verbose("FTMService is an Indoor Bike");
            }

            if (data != null && data.Length > 1)
            {

                // The feature characteristic holds two 32-bit little-endian fields. Bytes 0-3 are
                // the machine features and bytes 4-7 are the target-setting features, which gate
                // SetIncline.
                SupportedFeatures = (FitnessMachineFeatures)ConvertDataToUint(data, 0);
                SupportedTargetSettingFeatures = (TargetSettingsFeatures)ConvertDataToUint(data, 4);

                BLEReceiver.Log.Verbose(String.Format("FTMService supported features {0}", SupportedFeatures));
                BLEReceiver.Log.Verbose(String.Format("FTMService supported targets {0}", SupportedTargetSettingFeatures));
            }
            else
            {
                BLEReceiver.Log.Warning("FTMService could not read supported features");
            }

            if (IsCharacteristicPresent(FITNESS_MACHINE_SUPPORTED_RESISTANCE_LEVEL_CHAR_UUID))
            {
                data = await Read(FITNESS_MACHINE_SUPPORTED_RESISTANCE_LEVEL_CHAR_UUID);
                if (data != null && data.Length > 1)
                {
                    // The supported resistance range is read as two little-endian UINT16 values:
                    // minimum at byte 0 and maximum at byte 2. If the read fails, the defaults of
                    // 0 and 100 stay in place.
                    MinResistanceLevel = ConvertDataToUshort(data, 0);
                    MaxResistanceLevel = ConvertDataToUshort(data, 2);
                }
            }

            //Reset and request control
            try
            {
                // The order is request control, reset, then request control again before Start.
                // The second request is there because control is taken again after the reset. A
                // failure here is logged and does not stop base.Start from running.
                await WriteWithResp(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, new byte[1] { (byte)Operations.RequestControl });
                await WriteWithResp(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, new byte[1] { (byte)Operations.Reset });
                await WriteWithResp(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, new byte[1] { (byte)Operations.RequestControl });
                await WriteWithResp(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, new byte[1] { (byte)Operations.Start });
            }
            catch (Exception e)
            {
                BLEReceiver.Log.Error("FTMService unable to send initialization commands to the control point: " + e.Message);
            }

            await base.Start(cancel);
        }

        public override void Dispose()
        {
            // The timers are stopped and dropped after base.Dispose. A late notification would
            // then have to recreate them through supportSpeed, supportCadence or supportPower.
            base.Dispose();
            if (_zeroCadenceTimer != null)
            {
                _zeroCadenceTimer.Stop();
            }
            _zeroCadenceTimer = null;
            if (_zeroSpeedTimer != null)
            {
                _zeroSpeedTimer.Stop();
            }
            _zeroSpeedTimer = null;
            if (_zeroPowerTimer != null)
            {
                _zeroPowerTimer.Stop();
            }
            _zeroPowerTimer = null;
        }

        /// <summary>
        /// Speed support is recorded the first time speed arrives, even if the feature flags did
        /// not declare it. The one-shot timer is created once and restarted on every sample.
        /// </summary>
        private void supportSpeed()
        {
            //Some fitness machines do not declare support for these services but provide the data anyway.
            if (!IsSpeedSupported)
            {
                //We did get speed, so store support for it.
                SupportedFeatures |= FitnessMachineFeatures.AverageSpeedSupported;
            }
            if (_zeroSpeedTimer == null)
            {
                // The timer is one-shot (AutoReset is false). Each sample calls Stop then Start to
                // restart the 5 s countdown, so the timer fires only after 5 s with no speed data.
                _zeroSpeedTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                //After 5 seconds of receiving no messages indicate that the device is disconnected,
                //otherwise assume that we are no longer receiving messages but the locked speed is equal
                //to zero.
                _zeroSpeedTimer.Elapsed += delegate
                {
                    // A speed timeout zeroes the value and also disconnects the parent device. The
                    // cadence timeout only zeroes its value.
                    Speed = 0.0f;
                    // A treadmill reports its speed as a running service, a bike as a power one.
                    FireMeasurementChangedEvent(IsTreadMill ? typeof(IRunningService) : typeof(IPowerService));
                    BLEReceiver.Log.Verbose($"FTMS speed reset {Speed} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                    ParentDevice.Disconnect();
                };
                _zeroSpeedTimer.AutoReset = false;
            }
        }

        private void supportCadence()
        {
            //Some fitness machines do not declare support for these services but provide the data anyway.
            if (!IsCadenceSupported)
            {
                //We did get cadence, so store support for it.
                SupportedFeatures |= FitnessMachineFeatures.CadenceSupported;
            }
            if (_zeroCadenceTimer == null)
            {
                // The cadence timer is one-shot and restarted per sample. When it fires it sets
                // cadence to 0 and keeps the connection open, because a rider who has stopped
                // pedalling legitimately reports no cadence.
                _zeroCadenceTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                //After 5 seconds of receiving no messages assume that the cadence is equal
                //to zero.
                _zeroCadenceTimer.Elapsed += delegate
                {
                    Cadence = 0;
                    FireMeasurementChangedEvent(typeof(ICadenceService));
                    BLEReceiver.Log.Verbose($"FTMS cadence reset {Cadence} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                };
                _zeroCadenceTimer.AutoReset = false;
            }
        }

        private void supportPower()
        {
            //Some fitness machines do not declare support for these services but provide the data anyway.
            if (!IsPowerSupported)
            {
                //We did get power, so store support for it.
                SupportedFeatures |= FitnessMachineFeatures.PowerMeasurementSupported;
            }
            if (_zeroPowerTimer == null)
            {
                // The power timer is one-shot and restarted per sample. When it fires it sets
                // power to 0 and disconnects the parent device.
                _zeroPowerTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                //After 5 seconds of receiving no messages indicate that the device is disconnected,
                //otherwise assume that we are no longer receiving messages but the locked power is equal
                //to zero.
                _zeroPowerTimer.Elapsed += delegate
                {
                    Power = 0;
                    FireMeasurementChangedEvent(typeof(IPowerService));
                    BLEReceiver.Log.Verbose($"FTMS power reset {Power} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                    ParentDevice.Disconnect();
                };
                _zeroPowerTimer.AutoReset = false;
            }
        }

        public void OnFTMSTreadmillDataReceived(byte[] data)
        {
            BLEReceiver.Log.Verbose("FTMS Treadmill data " + BitConverter.ToString(data));
            byte index = 0;
            TreadmillDataFlags flags = (TreadmillDataFlags)ConvertDataToUshort(data, 0);
            index += 2;
            // In this data the speed field is present when bit 0 is clear, so the read happens
            // only when the flag is not set. Speed arrives as 0.01 km/h and is stored in m/s. For
            // example, a raw value of 1800 gives 18 km/h, which is 5 m/s.
            if (!flags.HasFlag(TreadmillDataFlags.InstantaneousSpeedPresent))
            {
                Speed = ConvertDataToShort(data, index) * 0.01f / 3.6f;
                index += 2;
                //Some fitness machines do not declare support for these services but provide the data anyway.
                supportSpeed();

                //Reset our speed timeout timer
                _zeroSpeedTimer.Stop();
                _zeroSpeedTimer.Start();
                FireMeasurementChangedEvent(typeof(IRunningService));
                BLEReceiver.Log.Verbose($"FTMS New treadmill Speed {Speed}");
            }
            //Other fields are ignored
        }

        public void OnFTMSIndoorBikeDataReceived(byte[] data)
        {
            BLEReceiver.Log.Verbose("FTMS Indoor bike data " + BitConverter.ToString(data));
            byte index = 0;
            IndoorBikeDataFlags flags = (IndoorBikeDataFlags)ConvertDataToUshort(data, 0);
            index += 2;
            // Speed is read only when bit 0 is clear, as in the treadmill data. For example, a raw
            // value of 2700 gives 27 km/h, which is 7.5 m/s.
            if (!flags.HasFlag(IndoorBikeDataFlags.InstantaneousSpeedPresent))
            {
                Speed = ConvertDataToShort(data, index) * 0.01f / 3.6f;
                index += 2;
                //Some fitness machines do not declare support for these services but provide the data anyway.
                supportSpeed();
                
                //Reset our speed timeout timer
                _zeroSpeedTimer.Stop();
                _zeroSpeedTimer.Start();
                FireMeasurementChangedEvent(typeof(IPowerService));
                BLEReceiver.Log.Verbose($"FTMS New Speed {Speed}");
            }
            // Fields appear in flag order with fixed widths. Every present field must advance
            // index, even one that is ignored, or the fields after it are read from the wrong
            // offset.
            if (flags.HasFlag(IndoorBikeDataFlags.AverageSpeedPresent))
            {
                index += 2;
                //Average speed
                //Specification: C1 Conditional Format UINT16 0.01 km/h
            }
            if (flags.HasFlag(IndoorBikeDataFlags.InstantaneousCadencePresent))
            {
                // Cadence arrives in units of 0.5 rpm. For example, a raw value of 180 gives 90
                // rpm.
                Cadence = (byte)(ConvertDataToShort(data, index) * 0.5f);
                index += 2;
                //Some fitness machines do not declare support for these services but provide the data anyway.
                supportCadence();
                //Reset our cadence timeout timer
                _zeroCadenceTimer.Stop();
                _zeroCadenceTimer.Start();
                FireMeasurementChangedEvent(typeof(ICadenceService));
                BLEReceiver.Log.Verbose($"FTMS New Cadence {Cadence}");

            }
            if (flags.HasFlag(IndoorBikeDataFlags.AverageCandencePresent)) {
                index += 2;
                //Average cadence
                //Specification: C2 Condition Format uint16 0.5 1/min
            }
            if (flags.HasFlag(IndoorBikeDataFlags.TotalDistancePresent))
            {
                // Total distance is a 3-byte field, unlike the 2-byte fields around it.
                index += 3;
                //Total distance
                //Specification: C3 Conditional Format UINT24 1 meter
            }
            if (flags.HasFlag(IndoorBikeDataFlags.ResistanceLevelPresent))
            {
                index += 2;
                //Resistance level
                //Unit is unit-less and has a resolution of 1.
                //C4 Conditional Format SINT16 1 N/A
            }
            if (flags.HasFlag(IndoorBikeDataFlags.InstantaneousPowerPresent))
            {
                Power = ConvertDataToShort(data, index);
                index += 2;
                //Some fitness machines do not declare support for these services but provide the data anyway.
                supportPower();
                //Reset our power timeout timer
                _zeroPowerTimer.Stop();
                _zeroPowerTimer.Start();
                FireMeasurementChangedEvent(typeof(IPowerService));
                BLEReceiver.Log.Verbose($"FTMS New Power {Power}");
            }
            if (flags.HasFlag(IndoorBikeDataFlags.AveragePowerPresent))
            {
                index += 2;
                //Average power
                //Specification: C6 Conditional Format SINT16 1 Watt
            }
            if (flags.HasFlag(IndoorBikeDataFlags.ExtendedEnergyPresent))
            {
                // Expended energy takes 5 bytes in total: two UINT16 fields and one UINT8.
                index += 5;
                //C7.1 N/A UINT16 1 kcal
                //C7.2 N/A UINT16 1 kcal
                //C7.3 N/A UINT8 1 kcal
            }
            if (flags.HasFlag(IndoorBikeDataFlags.HeartRatePresent))
            {
                HeartRate = data[index];
                FireMeasurementChangedEvent(typeof(IHeartRateService));
                BLEReceiver.Log.Verbose($"FTMS New Heart Rate {HeartRate}");
                index += 2;
            }

        }

        public void OnFTMSControlPointResponse(byte[] data)
        {
            // 0x80 marks a response code. Byte 1 echoes the request opcode and byte 2 holds the
            // result. Only a Success for one of the four throttled set commands clears
            // LastCommandTime, so the next command can go out before the 2000 ms window expires.
            if (data[0] == 0x80)
            {
                Operations requestOpCode = (Operations)data[1];
                ProcedureCompleteResults result = (ProcedureCompleteResults)data[2];
                if (
                    requestOpCode == Operations.SetTargetInclination ||
                    requestOpCode == Operations.SetTargetResistanceLevel ||
                    requestOpCode == Operations.SetTargetPower ||
                    requestOpCode == Operations.SetIndoorBikeSimulationParameters)
                {

                    if (result == ProcedureCompleteResults.Success)
                    {
                        //We are now able to take another command.
                        LastCommandTime = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Encodes a SetIndoorBikeSimulationParameters command: opcode, wind (SINT16, 0.001 m/s),
        /// grade (SINT16, 0.01 %), Crr (UINT8, 0.0001) and wind resistance (UINT8, 0.01). For
        /// example, 2.5 m/s wind gives 2500, 3.5 % grade gives 350, Crr 0.004 gives 40, and KWind
        /// 0.51 with drafting 1.0 gives 51. The command is silently dropped while a previous
        /// command is still inside its 2000 ms window.
        /// </summary>
        public async Task SetSimulationParameters(float gradientPercentage, float windspeedMpS, float rollingResistanceCoeff, float KWind, float drafting)
        {
            //Do not spam the command loop.
            //Bug in Kickr seems to cut off other service commands until simulation mode is ended.
            long now;
            // LastCommandTime is zero when nothing is pending, either at start or after a Success
            // response. Otherwise, a command sent within COMMAND_RESPONSE_TIMEOUT_MS of the last
            // one is dropped, not queued. For example, a call 1500 ms after the last send returns
            // at once, and one 2100 ms after goes through.
            if (LastCommandTime != 0)
            {
                now = DateTime.Now.Ticks;
                if ((now - LastCommandTime) / TimeSpan.TicksPerMillisecond <= COMMAND_RESPONSE_TIMEOUT_MS)
                {
                    return;
                }
            }
            List<byte> command = new List<byte>();
            short wind = (short)(windspeedMpS * 1000);
            short gradient = (short)(gradientPercentage * 100);
            byte crr = (byte)(rollingResistanceCoeff * 10000);
            // The casts to byte wrap rather than clamp. Crr above 0.0255 or a KWind*drafting
            // product above 2.55 does not fit in the field.
            byte cw = (byte)(KWind * drafting * 100);
            command.Add((byte)Operations.SetIndoorBikeSimulationParameters);
            command.AddRange(ConvertShortToData(wind));
            command.AddRange(ConvertShortToData(gradient));
            command.Add(crr);
            command.Add(cw);
            {
                byte[] commandArray = command.ToArray();

                try
                {
                    BLEReceiver.Log.Verbose($"FTMS Sending simulation message {gradient / 100f}% Crr {crr} CW {cw}");
                    await SendCommand(commandArray);
                }
                catch (Exception e)
                {
                    BLEReceiver.Log.Error("FTMS Error sending indoor bike simulation: " + BitConverter.ToString(commandArray) + " : " + e.Message);
                }
            }
        }

        public async Task SetPowerTarget(short power)
        {
            //Do not spam the command loop.
            //Bug in Kickr seems to cut off other service commands until simulation mode is ended.
            long now;
            if (LastCommandTime != 0)
            {
                now = DateTime.Now.Ticks;
                if ((now - LastCommandTime) / TimeSpan.TicksPerMillisecond <= COMMAND_RESPONSE_TIMEOUT_MS)
                {
                    return;
                }
            }
            List<byte> command = new List<byte>();
            command.Add((byte)Operations.SetTargetPower);
            // Target power is a 2-byte value in watts with a resolution of 1, written through
            // ConvertShortToData.
            command.AddRange(ConvertShortToData(power));
            BLEReceiver.Log.Verbose($"FTMS Sending power target message pw {power}");
            await SendCommand(command.ToArray());
        }

        public async Task SetBasicResistance(byte resistancePct)
        {
            //Do not spam the command loop.
            //Bug in Kickr seems to cut off other service commands until simulation mode is ended.
            long now;
            if (LastCommandTime != 0)
            {
                now = DateTime.Now.Ticks;
                if ((now - LastCommandTime) / TimeSpan.TicksPerMillisecond <= COMMAND_RESPONSE_TIMEOUT_MS)
                {
                    return;
                }
            }
            if (resistancePct > 200)
            {
                resistancePct = 200;
            }
            // resistancePct is on a 0-200 scale. It is mapped onto the device's maximum level and
            // then raised to the device's minimum. For example, 100 with MaxResistanceLevel 100
            // gives level 50, and 250 is clamped to 200, which gives 100. The target is one byte,
            // so a level above 255 is sent as 255.
            byte resistanceLevel = (byte)Math.Min((resistancePct / 200f) * MaxResistanceLevel, byte.MaxValue);

            if (resistanceLevel < MinResistanceLevel)
            {
                resistanceLevel = (byte)MinResistanceLevel;
            }

            List<byte> command = new List<byte>();
            command.Add((byte)Operations.SetTargetResistanceLevel);
            command.Add(resistanceLevel);
            BLEReceiver.Log.Verbose($"FTMS Sending resistance message resistance {resistancePct / 2}% level {resistanceLevel}");
            await SendCommand(command.ToArray());
        }

        public async Task SetIncline(float gradientPercentage)
        {
            //Do not spam the command loop.
            //Bug in Kickr seems to cut off other service commands until simulation mode is ended.
            long now;
            if (LastCommandTime != 0)
            {
                now = DateTime.Now.Ticks;
                if ((now - LastCommandTime) / TimeSpan.TicksPerMillisecond <= COMMAND_RESPONSE_TIMEOUT_MS)
                {
                    return;
                }
            }
            // The inclination command is sent only if the target-setting features read at Start
            // include it. Otherwise the call does nothing and LastCommandTime is left unchanged.
            if (SupportedTargetSettingFeatures.HasFlag(TargetSettingsFeatures.InclinationTargetSupported))
            {
                // Inclination is sent in units of 0.1 % as a SINT16. For example, -2.5 % becomes
                // -25.
                short gradient = (short)(gradientPercentage * 10);
                List<byte> command = new List<byte>();
                command.Add((byte)Operations.SetTargetInclination);
                command.AddRange(ConvertShortToData(gradient));
                byte[] commandArray = command.ToArray();
                try
                {
                    BLEReceiver.Log.Verbose($"FTMS Sending target inclination command {gradient / 10f}%");
                    await SendCommand(commandArray);
                }
                catch (Exception e)
                {
                    BLEReceiver.Log.Error("FTMS Error sending target inclination command: " + BitConverter.ToString(commandArray) + " : " + e.Message);
                }
            }
        }

        public Task SetWeights(float userWeight, float vehicleWeight)
        {
            return Task.CompletedTask;
        }

        private async Task SendCommand(byte[] command)
        {
            // The timestamp is taken before the write, so a failed or unanswered write still
            // blocks further commands for the full 2000 ms window.
            LastCommandTime = DateTime.Now.Ticks;

            try
            {
                if (await WriteWithResp(FITNESS_MACHINE_CONTROL_POINT_CHAR_UUID, command))
                {
                    _writeErrorCount = 0;
                }
                else
                {
                    _writeErrorCount++;
                    // The count resets on any successful write. The disconnect happens on the
                    // sixth consecutive failure, because the test is strictly greater than
                    // MAX_NUMBER_OF_WRITE_FAILURES.
                    if (_writeErrorCount > MAX_NUMBER_OF_WRITE_FAILURES)
                    {
                        await ParentDevice.Disconnect();
                        BLEReceiver.Log.Warning($"FTMS disconnected due to inability to send command after {_writeErrorCount} retries.");
                    }
                }
            }
            catch (Exception e)
            {
                BLEReceiver.Log.Error("FTMService unable to send command to the control point: " + e.Message);
            }


        }

        public Task SetGearRatio(float gearRatio)
        {
            //We don't know what this is in Kg for a given incline so no ability to do this.
            return Task.CompletedTask;
        }
    }
}
