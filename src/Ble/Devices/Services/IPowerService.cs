namespace Ble.Devices.Services
{
    /// <summary>
    /// A source of power and of the speed that goes with it.
    /// </summary>
    internal interface IPowerService
    {
        short Power { get; }
        bool IsPowerValid { get; }
        float Speed { get; }
        bool IsSpeedValid { get; }
    }
}
