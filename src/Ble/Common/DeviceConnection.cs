using System;
using System.Threading.Tasks;

namespace Ble.Common
{
    /// <summary>
    /// A link to one device. Listeners of OnConnected and OnDisconnected get the device address.
    /// </summary>
    public abstract class DeviceConnection
    {
        public delegate void ConnectionChangedDelegate(UInt64 address);
        public event ConnectionChangedDelegate OnConnected;
        public event ConnectionChangedDelegate OnDisconnected;

        public abstract bool IsConnected { get; }
        public abstract byte[] GapAddr { get; }
        public abstract Task<bool> Pair();

        protected void FireOnConnected(BasicDeviceInfo deviceInfo)
        {
            OnConnected?.Invoke(deviceInfo.Address);
        }

        protected void FireOnDisconnected(BasicDeviceInfo deviceInfo)
        {
            OnDisconnected?.Invoke(deviceInfo.Address);
        }
    }
}
