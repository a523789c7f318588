/*
 * A steering angle and its raw value, with a validity flag.
 */
namespace Ble.Devices.Services
{
    internal interface IBikeSteeringService
    {
        float SteerAngle { get; }
        int SteerRawValue { get; }
        bool IsSteeringValid { get; }
    }
}
