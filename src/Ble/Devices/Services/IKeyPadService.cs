/*
 * ServiceFactory offers only the two Zwift services for this key map.
 */
namespace Ble.Devices.Services
{
    internal interface IKeyPadService
    {
        GamePadKeyMap KeyMap { get; }
    }
}
