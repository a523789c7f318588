using Ble.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Devices.Services
{

    /// <summary>
    /// Reads the Cycling Speed and Cadence service and derives power from speed, since such sensors
    /// report no power.
    /// </summary>
    internal class CSCService : BLEBaseService, IPowerService, ICadenceService, IVirtualPowerService
    {

        [Flags]
        public enum CSCSMeasurementFlags : byte
        {
            WheelRevolutionsPresent = 0x01,
            CrankRevolutionsPresent = 0x02
        }

        [Flags]
        public enum CSCSFeatures : byte
        {
            WheelRevolutionSupported = 0x01,
            CrankRevolutionSupported = 0x02,
            SensorLocationSupported = 0x04
        }

        private const string CYCLING_SPEED_CADENCE_MEASUREMENT_CHAR_UUID = "00002A5B-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_SPEED_CADENCE_FEATURE_CHAR_UUID = "00002A5C-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_SPEED_CADENCE_MEASUREMENT_CHAR_NAME = "Cycling Speed and Cadence Measurement";
        private const string CYCLING_SPEED_CADENCE_FEATURE_CHAR_NAME = "Cycling Speed and Cadence Feature";

        public override Guid ServiceUuid => ServiceFactory.CSCS_UUID;
        public float Speed { get; private set; }
        public byte Cadence { get; private set; }
        /// <summary>
        /// Power always follows Speed, so it is invalid exactly when speed is still -1.
        /// </summary>
        public virtual short Power => speedToPowerCurve(Speed);

        // the property to overwrite and maintain manually with a valid wheel circumference from the smart trainer
        // DEFAULT_WHEEL_SIZE value is the standard wheel circumference for a 30mm profile tubular 28" wheel
        public float WheelSizeMeters;
        public const float DEFAULT_WHEEL_SIZE = 2.1f;

        // DEFAULT_GEAR_RATIO is also known as crank turns to wheel turns, or crank multiplier. Since the chainring may be different
        // across customers, this value allows them to specify it so we can split the gear ratio from the crank revs, applying just the
        // ratio to the wheel speed calc for more accurate (and effective) measurements
        public const float DEFAULT_GEAR_RATIO = 3;

        // last values received from packet for speed calc
        private uint _lastWheelRevs;
        private uint _lastCrankRevs;
        private ushort _lastWheelTime;
        private ushort _lastCrankTime;

        // used to track trailing back to 0 for sensor reports
        // set in OnSpeedCadenceMeasurement below
        private System.Timers.Timer _zeroCadenceTimer;
        private System.Timers.Timer _zeroSpeedTimer;

        private CSCSFeatures SupportedFeatures;

        public bool IsPowerValid => IsSpeedValid;
        public bool IsSpeedValid => Speed != -1;
        public bool IsCadenceValid => Cadence != 255;

        public bool IsSpeedSupported => SupportedFeatures.HasFlag(CSCSFeatures.WheelRevolutionSupported);
        public bool IsCadenceSupported => SupportedFeatures.HasFlag(CSCSFeatures.CrankRevolutionSupported);

        // Wanted to implement a more flexible power calculation for speed based on sample results
        // polynomial approx for KICKR, Cycleops Hammer, and iGPSport for CSC generated power
        // and interpolated a lot of the data (since 0mph is well 0 power and polyfit goes strange early on, hence convert in the low speed regions to a 0 based non polynomial
        // equation)

        private float _coefA = DEFAULT_A_COEF;
        private float _coefB = DEFAULT_B_COEF;
        private float _coefC = DEFAULT_C_COEF;
        private float _coefD = DEFAULT_D_COEF;

        // enhancement for controllability
        private ushort _powerLimit = DEFAULT_POWER_LIMIT;

        private const float DEFAULT_A_COEF = -0.08411716f;
        private const float DEFAULT_B_COEF = 1.785549f;
        private const float DEFAULT_C_COEF = 8.569629f;
        private const float DEFAULT_D_COEF = 3.836372f;

        private const ushort DEFAULT_POWER_LIMIT = 250;

        public CSCService()
        {
            // must set values to invalid until read
            Speed = -1;
            Cadence = 255;
            // default wheel set
            WheelSizeMeters = DEFAULT_WHEEL_SIZE;

            // maintains all of the common stuff to be supported for sure
            AddSupportedCharUuid(CYCLING_SPEED_CADENCE_MEASUREMENT_CHAR_UUID, OnSpeedCadenceMeasurementReceived, CYCLING_SPEED_CADENCE_MEASUREMENT_CHAR_NAME, true);
            AddSupportedCharUuid(CYCLING_SPEED_CADENCE_FEATURE_CHAR_UUID, null, CYCLING_SPEED_CADENCE_FEATURE_CHAR_NAME, true);
        }

        public override async Task Start(CancellationToken cancel)
        {
            // check for speed and cadence support
            byte[] cscsFeaturesArr = await Read(CSCService.CYCLING_SPEED_CADENCE_FEATURE_CHAR_UUID);
            if (cscsFeaturesArr != null && cscsFeaturesArr.Length > 0)
            {
                SupportedFeatures = (CSCSFeatures)cscsFeaturesArr[0];
                
            }
            else
            {
                BLEReceiver.Log.Warning("CSCService could not read supported features (speed or cadence) for this sensor");
            }

            // Do the common start method
            await base.Start(cancel);
        }

        private void supportSpeed()
        {
            if (!IsSpeedSupported)
            {
                SupportedFeatures |= CSCSFeatures.WheelRevolutionSupported;
            }
            if (_zeroSpeedTimer == null)
            {
                _zeroSpeedTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                _zeroSpeedTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs args) =>
                {
                    Speed = 0;
                    FireMeasurementChangedEvent(typeof(IPowerService));
                    BLEReceiver.Log.Verbose($"CSCS speed reset {this.Speed} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                };
                _zeroSpeedTimer.AutoReset = false;
            }
        }

        private void supportCadence()
        {
            if (!IsCadenceSupported)
            {
                SupportedFeatures |= CSCSFeatures.CrankRevolutionSupported;
            }
            if (_zeroCadenceTimer == null)
            {
                _zeroCadenceTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                _zeroCadenceTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs args) =>
                {
                    Cadence = 0;
                    // Speed taken from the cadence stops with it.
                    if (!IsSpeedSupported)
                    {
                        Speed = cadenceToSpeed(Cadence);
                    }
                    FireMeasurementChangedEvent(typeof(ICadenceService));
                    BLEReceiver.Log.Verbose($"CSCS cadence reset {this.Cadence} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                };
                _zeroCadenceTimer.AutoReset = false;
            }
        }

        public void OnSpeedCadenceMeasurementReceived(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            byte fieldPos = 0;

            // The flags take one byte here, not two as in the power measurement, so the wheel data
            // starts at offset 1.
            CSCSMeasurementFlags flags = (CSCSMeasurementFlags)data[fieldPos++];
            if (flags.HasFlag(CSCSMeasurementFlags.WheelRevolutionsPresent))
            {
                supportSpeed();
                uint wheelRevolutions = 0;
                ushort timeStamp = 0;

                wheelRevolutions = ConvertDataToUint(data, fieldPos);
                fieldPos += 4;
                timeStamp = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;

                // The first packet only primes the last values; speed needs a growing count and a
                // changed timestamp.
                if (_lastWheelRevs != 0 && _lastWheelTime != 0 && _lastWheelRevs < wheelRevolutions && _lastWheelTime != timeStamp)
                {
                    // timestamp unit is 1/1024s
                    ushort diff;
                    if (timeStamp > _lastWheelTime)
                    {
                        diff = (ushort)(timeStamp - _lastWheelTime);
                    }
                    else
                    {
                        // overflow
                        diff = (ushort)(timeStamp + (UInt16.MaxValue + 1 - _lastWheelTime));
                    }

                    // speed from revolution diff over time diff, with approximation for wheel circumference
                    Speed = ((wheelRevolutions - _lastWheelRevs) * WheelSizeMeters) / ((float)diff / 1024);
                    BLEReceiver.Log.Verbose($"CSCS Measurement speed {Speed}");

                    // since we get the data, reset the timers
                    _zeroSpeedTimer.Stop();
                    _zeroSpeedTimer.Start();

                    // Fire the measurement changed event only when we calculated a new speed value
                    FireMeasurementChangedEvent(typeof(IPowerService));
                   
                }

                _lastWheelRevs = wheelRevolutions;
                _lastWheelTime = timeStamp;
            }

            if (flags.HasFlag(CSCSMeasurementFlags.CrankRevolutionsPresent))
            {
                supportCadence();
                uint crankRevolutions = 0;
                ushort timeStamp = 0;

                // The crank count is 16-bit on the wire, so the difference below is taken as 16
                // bits and a count that wraps from 65535 to 0 still counts right.
                crankRevolutions = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;
                timeStamp = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;

                if (_lastCrankRevs != 0 && _lastCrankTime != 0 && _lastCrankTime != timeStamp)
                {
                    // timestamp unit is 1/1024s
                    ushort diff;
                    if (timeStamp > _lastCrankTime)
                    {
                        diff = (ushort)(timeStamp - _lastCrankTime);
                    }
                    else
                    {
                        // overflow
                        diff = (ushort)(timeStamp + (UInt16.MaxValue + 1 - _lastCrankTime));
                    }

                    // number of revolutions over time diff
                    Cadence = (byte)(((ushort)(crankRevolutions - _lastCrankRevs) * 60) / ((float)diff / 1024));
                    BLEReceiver.Log.Verbose($"CSCS Measurement cadence {Cadence}");

                    // Also we can use Cadence to calculate speed when there is no speed reported
                    // this is the backup method to speed when its not available from the sensor

                    // apply the recommended default gear ratio for speed when cadence is being used as a source
                    if (!IsSpeedSupported)
                    {
                        Speed = cadenceToSpeed(Cadence);
                    }

                    // since we get the data, reset the timers
                    _zeroCadenceTimer.Stop();
                    _zeroCadenceTimer.Start();

                    // Fire the measurement changed event only when we calculated a new cadence value
                    FireMeasurementChangedEvent(typeof(ICadenceService));
                }

                _lastCrankRevs = crankRevolutions;
                _lastCrankTime = timeStamp;
            }        
        }

        // when no power service... we calculate fake power via polynomial, then apply a cap so its controllable
        private short speedToPowerCurve(float speed)
        {
            // Exact zero gives zero power, because the D coefficient alone would give about 4 W
            // when standing still.
            if (speed == 0) return 0;

            // With the defaults, 10 m/s gives about 3.84 + 85.70 + 178.55 - 84.12 = 184 W; the
            // cubic term is negative, so high speeds fall off, and only the upper limit is capped.
            float calcPower = (float)(_coefD + (_coefC * speed) + (_coefB * Math.Pow(speed, 2)) + ((_coefA * Math.Pow(speed, 3))));
            if (calcPower > _powerLimit) calcPower = _powerLimit;
            return (short)calcPower;
        }

        // convert a cadence (crank) input to a derived speed when no speed service
        private float cadenceToSpeed(byte cadence)
        {
            // For example 90 rpm times 3 over 60 is 4.5 wheel turns per second, times 2.1 m gives
            // 9.45 m/s.
            return cadence * DEFAULT_GEAR_RATIO / 60f * WheelSizeMeters;
        }

        // pass the wheel circumference in mm to apply to calculations... good one for single-speed and fixie riders
        public void SetWheelCircumference(ushort circumference)
        {
            // For example 2096 mm gives 2.096 m; this changes later speed results, not the current
            // value.
            WheelSizeMeters = circumference / 1000f;
        }

        // set custom coefficients for the fake power calculation/polynomial
        public void SetPowerCurveCoefficients(float A, float B, float C, float D, ushort powerLimit)
        {
            this._coefA = A;
            this._coefB = B;
            this._coefC = C;
            this._coefD = D;
            this._powerLimit = powerLimit;

            BLEReceiver.Log.Verbose($"Power curve for {GetFriendlyName(ServiceUuid.ToString())} set to w={A}x^3+{B}x^2+{C}x+{D}");
        }
    }

}
