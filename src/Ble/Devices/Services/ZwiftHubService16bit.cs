using System;

namespace Ble.Devices.Services
{
    /// <summary>   Zwift Hub Service BLE Service 16 bit, only used for discovery of the Zwift Hub on the BLE interface. </summary>
    /// <remarks>   2020-06-11. </remarks>
    internal class ZwiftHubService16bit : ZwiftHubService
    {
        #region Implementation of Service
        /// <summary>
        /// Behaves exactly like the hub service, only advertised under the 16-bit UUID.
        /// </summary>
        public override Guid ServiceUuid => ServiceFactory.Zwift16bit_UUID;
        #endregion
    }
}
