namespace Ble.Interface
{
    public delegate void GotDataDelegate(byte[] data);

    /// <summary>
    /// A source of incoming data, such as a characteristic that notifies or indicates.
    /// </summary>
    public interface IGotData
    {
        event GotDataDelegate OnGotData;
    }
}
