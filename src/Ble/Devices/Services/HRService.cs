/*
 * Decodes heart rate measurement notifications into heart rate, energy expended and RR interval
 * properties. The first byte holds flags that decide the width of the heart rate field and whether
 * the optional fields are present. Fields are read in a fixed order, and a running offset moves
 * past each one that is present. A single change event fires per packet, and only if at least one
 * value differs from the stored one.
 */
using Ble.Interface;
using System;

namespace Ble.Devices.Services
{
    internal class HRService : BLEBaseService, IHeartRateService
    {
        [Flags]
        public enum FlagsField : byte
        {
            HeartRateValueFormat = 0x01,
            SensorContactStatusSupport = 0x02,
            SensorContactStatus = 0x04,
            EnergyExpendedStatus = 0x08,
            RRIntervalBit = 0x10
        }

        private const string HR_MEASUREMENT_CHAR_UUID = "00002A37-0000-1000-8000-00805F9B34FB";
        private const string HR_CONTROL_POINT_CHAR_UUID = "00002A39-0000-1000-8000-00805F9B34FB";
        private const string HR_MEASUREMENT_CHAR_NAME = "Measurement";
        private const string HR_CONTROL_POINT_CHAR_NAME = "Control Point";

        public override Guid ServiceUuid => ServiceFactory.HRS_UUID;
        public ushort HeartRate { get; private set; }
        public ushort Energy { get; private set; }
        public ushort RRInterval { get; private set; }
        public bool IsHeartRateValid => HeartRate != 65535;
        public bool IsEnergyValid => Energy != 65535;
        public bool IsRRIntervalValid => RRInterval != 65535;

        public HRService()
        {
            this.AddSupportedCharUuid(HRService.HR_MEASUREMENT_CHAR_UUID, this.OnHRMeasurement, HR_MEASUREMENT_CHAR_NAME, true);
            this.AddSupportedCharUuid(HRService.HR_CONTROL_POINT_CHAR_UUID, null, HR_CONTROL_POINT_CHAR_NAME, true);
        }

        /// <summary>
        /// fieldPos must advance past every field that is present, or later fields are read from
        /// the wrong bytes. With flags 0x18 (8-bit rate, energy, RR), the rate is byte 1, energy is
        /// bytes 2–3 and RR is bytes 4–5. With flags 0x19 (16-bit rate), each of these moves one
        /// byte later. Only the first RR interval in a packet is read.
        /// </summary>
        private void OnHRMeasurement(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            byte fieldPos = 0;

            FlagsField flags = (FlagsField)data[fieldPos++];

            bool hasValueChanged = false;

            // Heart Rate Value
            ushort newHeartRate = 0;
            // When this bit is set the heart rate is a 16-bit value; when it is clear it is a
            // single byte.
            if (flags.HasFlag(FlagsField.HeartRateValueFormat))
            {
                newHeartRate = ConvertDataToUshort(data, fieldPos);
                fieldPos += 2;
            }
            else
            {
                newHeartRate = data[fieldPos++];
            }

            if (HeartRate != newHeartRate)
            {
                this.HeartRate = newHeartRate;
                BLEReceiver.Log.Verbose($"Received HR heart rate {newHeartRate}");
                hasValueChanged = true;
            }

            // Energy Expended
            if (flags.HasFlag(FlagsField.EnergyExpendedStatus))
            {
                // The value is read at the current offset before fieldPos is advanced, so the RR
                // interval that follows starts right after it.
                ushort newEnergy = ConvertDataToUshort(data, fieldPos);
                if (Energy != newEnergy)
                {
                    this.Energy = newEnergy;
                    BLEReceiver.Log.Verbose($"Received HR Energy {newEnergy}");
                    hasValueChanged = true;
                }
                fieldPos += 2;
            }

            // RR-Interval
            if (flags.HasFlag(FlagsField.RRIntervalBit))
            {
                ushort newRRInterval = ConvertDataToUshort(data, fieldPos);
                if (RRInterval != newRRInterval)
                {
                    RRInterval = newRRInterval;
                    BLEReceiver.Log.Verbose($"Received HR RR interval {newRRInterval}");
                    hasValueChanged = true;
                }
                fieldPos += 2;
            }

            // A single event covers all values that changed in this packet, so listeners are
            // notified once per notification.
            if (hasValueChanged)
            {
                FireMeasurementChangedEvent(typeof(IHeartRateService));
            }
        }
    }

}
