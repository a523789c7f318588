/*
 * Each running reading has its own validity flag; ServiceFactory prefers RSCS over FTMS for them.
 */
namespace Ble.Devices.Services
{
    internal interface IRunningService
    {
        float Speed { get; }
        bool IsSpeedValid { get; }
        byte Cadence { get; }
        bool IsCadenceValid { get; }
        float StrideLengthMeters { get; }
        bool IsStrideLengthValid { get; }
    }
}
