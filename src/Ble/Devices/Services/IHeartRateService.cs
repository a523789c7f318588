/*
 * ServiceFactory prefers the standard heart-rate service for these readings.
 */
namespace Ble.Devices.Services
{
    internal interface IHeartRateService
    {
        ushort HeartRate { get; }
        ushort Energy { get; }
        ushort RRInterval { get; }
        bool IsHeartRateValid { get; }
    }
}
