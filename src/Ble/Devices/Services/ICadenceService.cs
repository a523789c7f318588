namespace Ble.Devices.Services
{
    /// <summary>
    /// A source of cadence; IsCadenceSupported tells a real cadence sensor from a derived one.
    /// </summary>
    internal interface ICadenceService
    {
        byte Cadence { get; }
        bool IsCadenceValid { get; }
        bool IsCadenceSupported { get; }
    }
}
