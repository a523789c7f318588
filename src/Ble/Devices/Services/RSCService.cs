/*
 * Decodes Running Speed and Cadence measurement notifications into speed, cadence and stride
 * length. Start reads the feature characteristic once and creates a one-shot timer. Start must run
 * before measurements count, because the handler drops data while the timer is null. Each
 * measurement restarts the timer. If no message arrives within the timeout, speed and cadence drop
 * to zero and a change event fires. Until data arrives, the values hold sentinel invalid values
 * that the IsXValid properties compare against.
 */
using Ble.Common;
using Ble.Interface;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Ble.Devices.Services {
    class RSCService : BLEBaseService, IRunningService, ICadenceService {

        /// <summary>
        /// Standard 16-bit Bluetooth characteristic ids 0x2A53 and 0x2A54 expanded into the
        /// Bluetooth base UUID.
        /// </summary>
        private const string RUNNING_SPEED_CADENCE_MEASUREMENT_CHAR_UUID = "00002A53-0000-1000-8000-00805F9B34FB";
        private const string RUNNING_SPEED_CADENCE_FEATURE_CHAR_UUID = "00002A54-0000-1000-8000-00805F9B34FB";

        private const string RUNNING_SPEED_CADENCE_MEASUREMENT_CHAR_NAME = "Running Speed and Cadence Measurement";
        private const string RUNNING_SPEED_CADENCE_FEATURE_CHAR_NAME = "Running Speed and Cadence Feature";

        [Flags]
        public enum RSCSFeatures : byte {
            InstantaneousStrideLengthSupported = 0x01,
            TotalDistanceSupported = 0x02,
            WalkingRunningStatusSupported = 0x04,
            CalibrationProcedureSupported = 0x08,
            MultipleSensorLocationsSupported = 0x10
        };

        [Flags]
        public enum RSCSMeasurementFlags : byte {
            InstantaneousStrideLengthPresent = 0x01,
            TotalDistancePresent = 0x02,
            WalkingRunningStatus = 0x04,
        };

        public override Guid ServiceUuid { get { return ServiceFactory.RSCS_UUID; } }

        public static Single INVALID_SPEED = -1;
        public static Byte INVALID_CADENCE = 0xFF;
        public static Single INVALID_STRIDE_LENGHT = -1;

        public Single Speed { get; private set; }
        public Byte Cadence { get; private set; }
        public Single StrideLengthMeters { get; private set; }

        public Boolean IsSpeedValid { get { return (Speed != INVALID_SPEED); } }

        public Boolean IsCadenceValid { get { return (Cadence != INVALID_CADENCE); } }

        public Boolean IsStrideLengthValid { get { return (StrideLengthMeters != INVALID_STRIDE_LENGHT); } }

        // A running sensor always sends cadence.
        public Boolean IsCadenceSupported { get { return true; } }

        private RSCSFeatures SupportedFeatures;

        private System.Timers.Timer _zeroSpeedTimer;

        public RSCService() : base() {
            Speed = INVALID_SPEED;
            Cadence = INVALID_CADENCE;
            StrideLengthMeters = INVALID_STRIDE_LENGHT;

            // The measurement characteristic is routed to the decoder. The feature characteristic
            // has no handler because it is only read in Start.
            AddSupportedCharUuid(RUNNING_SPEED_CADENCE_MEASUREMENT_CHAR_UUID,
                new GotDataDelegate(OnSpeedCadenceMeasurementReceived),
                RUNNING_SPEED_CADENCE_MEASUREMENT_CHAR_NAME, true);

            AddSupportedCharUuid(RUNNING_SPEED_CADENCE_FEATURE_CHAR_UUID,
                null,
                RUNNING_SPEED_CADENCE_FEATURE_CHAR_NAME, true);
        }

        public override async Task Start(CancellationToken cancel) {
            var featureData = await Read(RUNNING_SPEED_CADENCE_FEATURE_CHAR_UUID);

            // With null or empty feature data, SupportedFeatures keeps its default of no flags.
            if (featureData != null && featureData.Length > 0) {
                SupportedFeatures = (RSCSFeatures)featureData[0];
            } else {
                BLEReceiver.Log.Warning("RSCService could not read supported features (speed or cadence) for this sensor");
            }

            // The timer is created once, so a repeated Start does not attach a second Elapsed
            // handler.
            if (this._zeroSpeedTimer == null) {
                this._zeroSpeedTimer = new System.Timers.Timer(NO_MESSAGE_RECEIVED_TIMEOUT);
                this._zeroSpeedTimer.Elapsed += delegate (System.Object source, ElapsedEventArgs args) {
                    // Stride length is not reset here and keeps its last value.
                    this.Speed = 0;
                    this.Cadence = 0;
                    FireMeasurementChangedEvent(typeof(IRunningService));
                    BLEReceiver.Log.Verbose(string.Format("RSCS speed and cadence reset {0} Timeout({1})", this.Speed, NO_MESSAGE_RECEIVED_TIMEOUT));
                };
                // One-shot: after a timeout the timer stays stopped until the next measurement
                // restarts it.
                this._zeroSpeedTimer.AutoReset = false;
            }

            await base.Start(cancel);
        }

        public void OnSpeedCadenceMeasurementReceived(byte[] data) {
            if (data == null || this._zeroSpeedTimer == null) {
                return;
            }

            Byte dataIdx = 0;
            // Layout: a flags byte, then a 16-bit speed in 1/256 m/s, then a cadence byte, then an
            // optional 16-bit stride in centimetres. Example: a raw speed of 768 gives 768 / 256 =
            // 3.0 m/s.
            RSCSMeasurementFlags flags = (RSCSMeasurementFlags)data[dataIdx++];

            Speed = ConvertDataToUshort(data, dataIdx) / 256f; // 1/256 m/s
            dataIdx += 2;
            Cadence = data[dataIdx++];

            if (flags.HasFlag(RSCSMeasurementFlags.InstantaneousStrideLengthPresent)) {
                // Example: a raw value of 150 gives 1.5 m. When the flag is absent, the previous
                // stride length is kept.
                StrideLengthMeters = ConvertDataToUshort(data, dataIdx) / 100f; // cm
            }

            BLEReceiver.Log.Verbose(string.Format("RSCS Speed {0} Cadence {1} Stride {2}", Speed, Cadence, StrideLengthMeters));

            // Message received, start timer
            _zeroSpeedTimer.Stop();
            // Stopping and then starting resets the countdown to the full timeout from this
            // message.
            _zeroSpeedTimer.Start();
            FireMeasurementChangedEvent(typeof(IRunningService));
        }
    }
}
