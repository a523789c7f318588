using System.Threading.Tasks;

namespace Ble.Interface
{
    /// <summary>
    /// A target that takes writes with or without a response.
    /// </summary>
    public interface IWriteData
    {
        Task<bool> WriteNoResp(byte[] data);
        Task<bool> WriteWithResp(byte[] data);
    }
}
