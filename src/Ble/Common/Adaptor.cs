/*
 * Defines device discovery in two parts. EnumerateDevices scans for up to a timeout and hands each
 * found device to the callback together with a CancellationTokenSource. GetDevice looks one device
 * up by its 64-bit address.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Common
{
    /// <summary>
    /// A Bluetooth adaptor that finds devices.
    /// </summary>
    public abstract class Adaptor
    {
        public abstract Task<IEnumerable<Ble.Win10.BasicDeviceInfo>> EnumerateDevices(
            int timeout_ms,
            bool pairing_state,
            CancellationToken cancel,
            Action<Ble.Win10.BasicDeviceInfo, CancellationTokenSource> onDeviceFound);

        public abstract Task<Ble.Win10.BasicDeviceInfo> GetDevice(UInt64 address);
    }
}
