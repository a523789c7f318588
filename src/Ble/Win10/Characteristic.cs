/*
 * Wraps one Windows GATT characteristic behind the IGotData and IWriteData interfaces. Incoming
 * values raised by the platform are copied into byte arrays and passed on through OnGotData.
 * Writes and reads go through the WinRT async calls, and most of them catch exceptions, log
 * through BLEReceiver.Log and report failure as false or null. The constructor subscribes to value
 * changes and Dispose removes that subscription. Values only arrive after EnableNotifyOrIndicate
 * has written the client configuration descriptor on the device.
 */
using System;
using System.Threading.Tasks;
using Ble.Interface;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace Ble.Win10
{
  public class Characteristic : IGotData, IWriteData
  {
    private GattCharacteristic _gattCharacteristic = null;

    public event GotDataDelegate OnGotData;

    public Characteristic(GattCharacteristic gattCharacteristic)
    {
      _gattCharacteristic = gattCharacteristic;
      // The flag is set on the session of the owning service, so it applies to every
      // characteristic that shares that session, not just this one.
      _gattCharacteristic.Service.Session.MaintainConnection = false;
      _gattCharacteristic.ValueChanged += GattCharacteristic_ValueChanged;
    }

    /// <summary>
    /// Removes the handler added by the constructor, after which OnGotData is no longer raised for
    /// this characteristic.
    /// </summary>
    public void Dispose()
    {
      _gattCharacteristic.ValueChanged -= GattCharacteristic_ValueChanged;
    }

    protected void GotData(byte[] data)
    {
      OnGotData?.Invoke(data);
    }

    /// <summary>
    /// Copies the platform buffer into a new array before raising OnGotData, so subscribers receive
    /// plain bytes.
    /// </summary>
    private void GattCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
      byte[] data;
      CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
      GotData(data);
    }

    /// <summary>
    /// Success means only that the call did not throw; no acknowledgement comes from the device
    /// with this option.
    /// </summary>
    public async Task<bool> WriteNoResp(byte[] data)
    {
      var writer = new DataWriter();
      writer.WriteBytes(data);

      try
      {
        await _gattCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);
        return true;
      }
      catch (Exception e)
      {
        // The data is logged as hex pairs, e.g. bytes 1, 2, 10 appear as "01-02-0A".
        BLEReceiver.Log.Error($"Exception ocurred while writing without response to char {_gattCharacteristic.Uuid} data {BitConverter.ToString(data)}: {e.Message} {string.Join("; ", e.Data)}");
        return false;
      }
    }

    /// <summary>
    /// Waits for the device's write response, so a rejected write surfaces as an exception and
    /// yields false.
    /// </summary>
    public async Task<bool> WriteWithResp(byte[] data)
    {
      var writer = new DataWriter();
      writer.WriteBytes(data);

      try
      {
        await _gattCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithResponse);
        return true;
      }
      catch (Exception e)
      {
        BLEReceiver.Log.Error($"Exception ocurred while writing with response to char {_gattCharacteristic.Uuid} data {BitConverter.ToString(data)}: {e.Message} {string.Join("; ", e.Data)}");
        return false;
      }
    }

    /// <summary>
    /// Returns null both when the result carries no value and when an exception is thrown, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public async Task<byte[]> Read()
    {
      try
      {
        var result = await _gattCharacteristic.ReadValueAsync();
        if (result.Value != null)
        {
          var reader = DataReader.FromBuffer(result.Value);
          byte[] input = new byte[result.Value.Length];
          reader.ReadBytes(input);

          BLEReceiver.Log.Verbose($"Read char {_gattCharacteristic.Uuid} data {BitConverter.ToString(input)}");
          return input;
        }

        return null;
      }
      catch (Exception e)
      {
        BLEReceiver.Log.Error("Exception ocurred while reading characteristic " + e.Message);
        return null;
      }
    }

    /// <summary>
    /// Each valid combination writes one descriptor value: Notify, Indicate or None. When both
    /// flags are true nothing is written and true is still returned. The returned status is only
    /// logged, so true means only that no exception occurred.
    /// </summary>
    public async Task<bool> EnableNotifyOrIndicate(bool notify, bool indicate)
    {
      try
      {
        if (notify && !indicate)
        {
          var status = await _gattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
          BLEReceiver.Log.Verbose($"Write CCCD: Activate Notify for {_gattCharacteristic.Uuid} in {_gattCharacteristic.Service.Device.Name} {status}");
        }
        else if (!notify && indicate)
        {
          var status = await _gattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);
          BLEReceiver.Log.Verbose($"Write CCCD: Activate Indicate for {_gattCharacteristic.Uuid} in {_gattCharacteristic.Service.Device.Name} {status}");
        }
        else if (!notify && !indicate)
        {
          var status = await _gattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
          BLEReceiver.Log.Verbose($"Write CCCD: Deactivate Notify and Indicate for {_gattCharacteristic.Uuid} in {_gattCharacteristic.Service.Device.Name} {status}");
        }

        return true;
      }
      catch (Exception e)
      {
        // Builds a message such as "enable notifications and disable indications" for the log.
        string str = (notify ? "enable notifications " : "disable notifications ");
        str += "and ";
        str += (indicate ? "enable indications" : "disable indications");
        BLEReceiver.Log.Error($"Could not {str} on char {_gattCharacteristic.Uuid}: Protection={_gattCharacteristic.ProtectionLevel} \n " + e.Message);
        BLEReceiver.Log.Error($"The CharacteristicProperties for char {_gattCharacteristic.Uuid} are {_gattCharacteristic.CharacteristicProperties}");
      }

      return false;
    }

    public Guid GetUUID()
    {
      return _gattCharacteristic.Uuid;
    }

    public bool HasFlag(GattCharacteristicProperties flag)
    {
      return _gattCharacteristic.CharacteristicProperties.HasFlag(flag);
    }

    /// <summary>
    /// Reads the descriptor from the device each time and has no try/catch, so exceptions reach the
    /// caller.
    /// </summary>
    public async Task<bool> NotifyEnabled()
    {
      var cccdValueResult = await _gattCharacteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
      return (cccdValueResult.ClientCharacteristicConfigurationDescriptor.HasFlag(GattClientCharacteristicConfigurationDescriptorValue.Notify));
    }

    public async Task<bool> IndicateEnabled()
    {
      var cccdValueResult = await _gattCharacteristic.ReadClientCharacteristicConfigurationDescriptorAsync();
      return (cccdValueResult.ClientCharacteristicConfigurationDescriptor.HasFlag(GattClientCharacteristicConfigurationDescriptorValue.Indicate));
    }

    /// <summary>
    /// A fixed value, independent of the connection actually negotiated.
    /// </summary>
    public int Mtu { get => 20; }
  }
}
