using Ble.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Reads the Cycling Power service; a power meter that also sends wheel or crank revolutions
    /// serves as the speed and cadence source too.
    /// </summary>
    internal class CPService : BLEBaseService, IPowerService, ICadenceService
    {
        [Flags]
        public enum FlagsField : ushort
        {
            PedalPowerBalancePresent = 0x01,
            PedalPowerBalanceReference = 0x02,
            AccumulatedTorquePresent = 0x04,
            AccumulatedTorqueSource = 0x08,
            WheelRevolutionDataPresent = 0x10,
            CrankRevolutionDataPresent = 0x20,
            ExtremeForceMagnitudesPresent = 0x40,
            ExtremeTorqueMagnitudesPresent = 0x80,
            ExtremeAnglesPresent = 0x100,
            TopDeadSpotAnglePresent = 0x200,
            BottomDeadSpotAnglePresent = 0x400,
            AccumulatedEnergyPresent = 0x800,
            OffsetCompensationIndicator = 0x1000
        }

        [Flags]
        public enum CPSFeatures : ushort
        {
            PedalPowerBalanceSupported = 0x01,
            AccumulatedTorqueSupported = 0x02,
            WheelRevolutionDataSupported = 0x04,
            CrankRevolutionDataSupported = 0x08,
            ExtremeForceMagnitudesSupported = 0x10,
            ExtremeAnglesSupported = 0x20,
            TopBottomDeadSpotAngleSupported = 0x40,
            AccumulatedEnergySupported = 0x80,
            OffsetCompensationIndicatorSupported = 0x100
        }

        private const string CYCLING_POWER_MEASUREMENT_CHAR_UUID = "00002A63-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_POWER_VECTOR_CHAR_UUID = "00002A64-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_POWER_FEATURE_CHAR_UUID = "00002A65-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_POWER_CONTROL_POINT_CHAR_UUID = "00002A66-0000-1000-8000-00805F9B34FB";
        private const string SENSOR_LOCATION_CHAR_UUID = "00002A5D-0000-1000-8000-00805F9B34FB";
        private const string CYCLING_POWER_MEASUREMENT_CHAR_NAME = "Cycling Power Measurement";
        private const string CYCLING_POWER_VECTOR_CHAR_NAME = "Cycling Power Vector";
        private const string CYCLING_POWER_FEATURE_CHAR_NAME = "Cycling Power Feature";
        private const string CYCLING_POWER_CONTROL_POINT_CHAR_NAME = "Cycling Power Control Point";
        private const string SENSOR_LOCATION_CHAR_NAME = "Sensor Location";

        public override Guid ServiceUuid => ServiceFactory.CPS_UUID;
        public short Power { get; private set; }
        public float Speed { get; private set; }
        public byte Cadence { get; private set; }

        // the property to overwrite and maintain manually with a valid wheel circumference from the smart trainer
        // DEFAULT_WHEEL_SIZE value is the standard wheel circumference for a 30mm profile tubular 28" wheel
        public float WheelSizeMeters;

        private const float DEFAULT_WHEEL_SIZE = 2.1f;

        // here we switch between power and cadence and speed
        CPSFeatures SupportedFeatures;
        public bool IsCadenceSupported => SupportedFeatures.HasFlag(CPSFeatures.CrankRevolutionDataSupported);
        public bool IsSpeedSupported => SupportedFeatures.HasFlag(CPSFeatures.WheelRevolutionDataSupported);

        // last values received from packet for speed calc
        private uint _lastWheelRevs;
        private ushort _lastCrankRevs;
        private ushort _lastWheelTime;
        private ushort _lastCrankTime;

        // used to track trailing back to 0 for sensor reports
        // set in Start, supportSpeed and supportCadence below
        private System.Timers.Timer _zeroCadenceTimer;
        private System.Timers.Timer _zeroSpeedTimer;
        private System.Timers.Timer _zeroPowerTimer;

        /// <summary>
        /// The sentinel -1 (and 255 for cadence) marks "never read"; the zero timers report 0,
        /// which counts as valid.
        /// </summary>
        public bool IsPowerValid => Power != -1;
        public bool IsSpeedValid => Speed != -1;
        public bool IsCadenceValid => Cadence != 255;

        public CPService()
        {
            // must set values to invalid until read
            Power = -1;
            Speed = -1;
            Cadence = 255;
            // default wheel set
            WheelSizeMeters = DEFAULT_WHEEL_SIZE;

            // supported for sure
            AddSupportedCharUuid(CYCLING_POWER_MEASUREMENT_CHAR_UUID, OnPowerMeasurementReceived, CYCLING_POWER_MEASUREMENT_CHAR_NAME, true);
        }

        public override async Task Start(CancellationToken cancel)
        {
            // check for speed and cadence support
            byte[] cpsFeaturesArr = await Read(CYCLING_POWER_FEATURE_CHAR_UUID);
            // A one-byte features value fills only the low eight flags; two or more bytes give the
            // full 16-bit set.
            if (cpsFeaturesArr != null && cpsFeaturesArr.Length > 0)
            {
                if (cpsFeaturesArr.Length >= 2)
                {
                    SupportedFeatures = (CPSFeatures)ConvertDataToUshort(cpsFeaturesArr, 0);

                }
                else
                {
                    SupportedFeatures = (CPSFeatures)cpsFeaturesArr[0];
                }


            }
            else
            {
                BLEReceiver.Log.Warning("CPService could not read supported features");
            }

            // different from the 2x others as the power can return 0 and you dont know that the sensor stopped reporting
            // so you have to do it in the app so it knows when to report back to 0

            // set the status return to 0 timer for this service
            _zeroPowerTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
            // Runs on a timer thread, so Power and the event are set from outside the notification
            // callback.
            _zeroPowerTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs args) =>
            {
                Power = 0;
                FireMeasurementChangedEvent(typeof(IPowerService));
                BLEReceiver.Log.Verbose($"CPS power reset {this.Power} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");

                // units that stop sending messages are disconnected so they release their resources
                // and can be re-connected afterwards
                ParentDevice.Disconnect();
            };
            // One-shot: one reset and one disconnect per silent spell, not a repeat every five
            // seconds.
            _zeroPowerTimer.AutoReset = false;
            
            // Do the common start method
            await base.Start(cancel);
        }

        public override void Dispose()
        {
            // Cleanup
            base.Dispose();

            // Timers are stopped before being dropped so a pending Elapsed cannot zero a value or
            // disconnect after disposal.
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

        // cadence and speed support is switched on when their data comes in under the cycling power measurement,
        // see OnPowerMeasurementReceived
        private void supportSpeed()
        {
            if (!IsSpeedSupported)
            {
                SupportedFeatures |= CPSFeatures.WheelRevolutionDataSupported;
            }
            if (_zeroSpeedTimer == null)
            {
                _zeroSpeedTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                _zeroSpeedTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs args) =>
                {
                    Speed = 0;
                    // Speed reports through the power interface, since this class has no separate
                    // speed interface.
                    FireMeasurementChangedEvent(typeof(IPowerService));
                    BLEReceiver.Log.Verbose($"CPS speed reset {this.Speed} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                };
                _zeroSpeedTimer.AutoReset = false;
            }
        }

        private void supportCadence()
        {
            if (!IsCadenceSupported)
            {
                SupportedFeatures |= CPSFeatures.CrankRevolutionDataSupported;
            }
            if (_zeroCadenceTimer == null)
            {
                _zeroCadenceTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                _zeroCadenceTimer.Elapsed += (object source, System.Timers.ElapsedEventArgs args) =>
                {
                    Cadence = 0;
                    FireMeasurementChangedEvent(typeof(ICadenceService));
                    BLEReceiver.Log.Verbose($"CPS cadence reset {this.Cadence} Timeout({NO_MESSAGE_RECEIVED_TIMEOUT})");
                };
                _zeroCadenceTimer.AutoReset = false;
            }
        }

        public void OnPowerMeasurementReceived(byte[] data)
        {
            if (!IsReady || data == null)
            {
                return;
            }

            byte fieldPos = 0;

            // The flags decide which optional fields follow, so fieldPos must advance past every
            // present field in flag order or later fields are read from the wrong offset.
            FlagsField flags = (FlagsField)ConvertDataToUshort(data, 0);
            fieldPos += 2;

            // Power is a signed 16-bit value right after the two flag bytes, so any reading, even
            // zero, counts as a fresh sample.
            short power = ConvertDataToShort(data, fieldPos);
            fieldPos += 2;

            if (power != Power)
            {
                BLEReceiver.Log.Verbose($"CPS Power {power}");
                Power = power;
                FireMeasurementChangedEvent(typeof(IPowerService));
            }

            // since we get the data, reset the timers
            _zeroPowerTimer.Stop();
            _zeroPowerTimer.Start();

            if (flags.HasFlag(FlagsField.PedalPowerBalancePresent))
            {
                BLEReceiver.Log.Verbose($"CPS Measurement Pedal power balance {data[fieldPos]}");
                fieldPos++;
            }
            if (flags.HasFlag(FlagsField.AccumulatedTorquePresent))
            {
                BLEReceiver.Log.Verbose($"CPS Measurement Pedal accumulated torque {ConvertDataToUshort(data, fieldPos)}");
                fieldPos += 2;
            }

            if (flags.HasFlag(FlagsField.WheelRevolutionDataPresent))
            {
                supportSpeed();
                uint wheelRevolutions = 0;
                ushort timeStamp = 0;

                wheelRevolutions = ConvertDataToUint(data, fieldPos);
                fieldPos += 4;
                timeStamp = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;

                // A zero in the last count or time means no earlier sample yet, so the first
                // packet only primes the state; an equal or lower count gives no speed, which also
                // skips a counter that wrapped or reset.
                if (_lastWheelRevs != 0 && _lastWheelTime != 0 && _lastWheelRevs < wheelRevolutions && _lastWheelTime != timeStamp)
                {
                    // timestamp unit is 1/2048s
                    ushort diff;
                    // For example last 65000 and now 500 gives 500 + 536 = 1036 ticks, about 0.51
                    // s.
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
                    Speed = ((wheelRevolutions - _lastWheelRevs) * WheelSizeMeters) / ((float)diff / 2048);
                    BLEReceiver.Log.Verbose($"CPS Measurement speed {Speed}");

                    // since we get the data, reset the timers
                    _zeroSpeedTimer.Stop();
                    _zeroSpeedTimer.Start();
                    
                    // Fire the measurement changed event only when we calculated a new speed value
                    FireMeasurementChangedEvent(typeof(IPowerService));
                }

                // Stored even when no speed was computed, so the next packet measures from this
                // one.
                _lastWheelRevs = wheelRevolutions;
                _lastWheelTime = timeStamp;
            }

            if (flags.HasFlag(FlagsField.CrankRevolutionDataPresent))
            {
                supportCadence();
                ushort crankRevolutions = 0;
                ushort timeStamp = 0;

                crankRevolutions = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;
                timeStamp = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;

                // Unlike wheel data there is no check that the count grew: the difference below is
                // taken as 16 bits, so a crank count that wraps from 65535 to 0 still counts right.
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
                    BLEReceiver.Log.Verbose($"CPS Measurement cadence {Cadence}");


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
    }

}
