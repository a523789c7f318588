// Stand-in for the Windows Runtime event handler type used by the Bluetooth API.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
