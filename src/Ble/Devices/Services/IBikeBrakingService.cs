/*
 * A braking force reading together with the flag that says whether it is valid.
 */
namespace Ble.Devices.Services
{
    internal interface IBikeBrakingService
    {
        byte BrakingForce { get; }
        bool IsBrakingValid { get; }
    }
}
