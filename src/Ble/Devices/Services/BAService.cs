/*
 * Tracks a device's battery level through the battery service, reading a one-byte characteristic
 * on request and receiving it by notification.
 */
using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    internal class BAService : BLEBaseService
    {
         //Battery Levels
        private const string BATTERY_LEVEL_CHAR_UUID = "00002A19-0000-1000-8000-00805F9B34FB";
        private const string BATTERY_LEVEL_CHAR_NAME = "Battery Level";

        /// <summary>
        /// Last notified level; it starts at 0, so a first notification of 0 raises no event.
        /// </summary>
        public byte BatteryLevel = 0;


        public override System.Guid ServiceUuid
        {
            get
            {
                return ServiceFactory.BAS_UUID;
            }
        }
        public BAService() : base()
        {
            //Battery Level
            AddSupportedCharUuid(BATTERY_LEVEL_CHAR_UUID, OnBatteryLevelReceived, BATTERY_LEVEL_CHAR_NAME);
        }

        /// <summary>
        /// Returns the first byte read, or 0 when Read yields an empty array because the
        /// characteristic is absent or configuration has not finished; BatteryLevel is left
        /// unchanged.
        /// </summary>
        public async Task<byte> GetBatteryLevel()
        {
            var data = await Read(BATTERY_LEVEL_CHAR_UUID);
            if (data != null && data.Length > 0)
            {
                return data[0];
            }
            return 0;
        }
        /// <summary>
        /// Raises the event only when the level changes, passing null as the interface type; 80
        /// followed by 80 fires once. Reads data[0] directly.
        /// </summary>
        private void OnBatteryLevelReceived(byte[] data)
        {
            if (BatteryLevel != data[0])
            {
                BatteryLevel = data[0];
                //delegate
                FireMeasurementChangedEvent(null);

            }
        }
    }
}
