/*
 * ServiceFactory ranks both Zwift services above FTMS as providers of this interface. Each command
 * returns a Task, so a caller that needs the command sent before it goes on must await it, as the
 * demo does with SetPowerTarget.
 */
using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Commands to a trainer or treadmill.
    /// </summary>
    internal interface IFTMSControlService
    {
        bool IsTreadMill { get; }
        bool IsIndoorBike { get; }
        bool HasNativeGearing { get; }

        Task SetSimulationParameters(float gradientPercentage, float windspeedMpS, float rollingResistanceCoeff, float KWind, float drafting);
        Task SetIncline(float gradientPercentage);
        Task SetPowerTarget(short power);
        Task SetBasicResistance(byte resistancePct);
        Task SetWeights(float userWeight, float vehicleWeight);
        Task SetGearRatio(float gearRatio);
    }
}
