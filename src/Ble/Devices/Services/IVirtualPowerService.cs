namespace Ble.Devices.Services
{
    /// <summary>
    /// Power derived from speed through a curve the game can set.
    /// </summary>
    internal interface IVirtualPowerService
    {
        bool IsSpeedSupported { get; }
        bool IsCadenceSupported { get; }

        void SetPowerCurveCoefficients(float A, float B, float C, float D, ushort powerLimit);
    }
}
