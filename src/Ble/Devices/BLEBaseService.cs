/*
 * Wraps one GATT service of a connected BLE device. Subclasses register characteristic UUIDs with
 * a callback, and ConfigureChars then fetches the service's characteristics from the parent
 * device, matches them to those registrations and turns on notify or indicate where asked. Two
 * concurrent dictionaries hold the registrations and the characteristics actually found, and
 * lookups lower-case the UUID first. CharsConfigured keeps reads and status queries returning
 * empty or false until configuration finishes. Start marks the service ready for WaitUntilIsReady,
 * and Dispose unsubscribes, releases the characteristics and the GATT service, and drops both
 * dictionaries.
 */
using Ble.Win10;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Ble.Devices
{
    internal abstract class BLEBaseService:IDisposable
    {
        public const int NO_MESSAGE_RECEIVED_TIMEOUT = 5000;
        /// <summary>
        /// Handlers get the service that fired and an interface type naming the measurement that
        /// changed; the type may be null, as BAService passes.
        /// </summary>
        public delegate void MeasurementChangedDelegate(BLEBaseService service, Type iface);
        public event MeasurementChangedDelegate MeasurementChangedEvent;
        public BLEBaseDevice ParentDevice { get; private set; }
        public  GattDeviceService GattDeviceService
        {get { return _gattDeviceService; } 
            // Accepts only a service whose Uuid equals this subclass's ServiceUuid and throws
            // ArgumentException otherwise, so a GATT service cannot be attached to the wrong
            // wrapper.
            set 
            {
                if(value.Uuid==ServiceUuid)
                {
                    _gattDeviceService = value;
                }
                else
                {
                    throw new ArgumentException($"The UUID of the service assigned {value.Uuid} does not match the expected {ServiceUuid}");
                }

            } 
        }


        /// <summary>
        /// Each subclass returns its fixed service UUID; ConfigureChars uses it to request
        /// characteristics and the GattDeviceService setter uses it to validate.
        /// </summary>
        public abstract Guid ServiceUuid { get;}


        /// <summary>
        /// Registered characteristics keyed by lower-cased UUID string; entries carry name,
        /// callback and auto-subscribe flag, but their Characteristic stays null.
        /// </summary>
        private ConcurrentDictionary<String, CharacteristicAccessor> _supportedChars;
        /// <summary>
        /// Characteristics the device actually exposed, filled by ConfigureChars; every read, write
        /// and subscription finds its characteristic here.
        /// </summary>
        private ConcurrentDictionary<String, CharacteristicAccessor> _presentChars;
        private bool _isReady;
        private bool _isDisposed;
        private GattDeviceService _gattDeviceService;
        /// <summary>
        /// Set when ConfigureChars finishes; while false, Read returns an empty array and the two
        /// enabled queries return false. Dispose clears it again.
        /// </summary>
        protected bool CharsConfigured;
        /// <summary>
        /// One record type serves both dictionaries: in the registry only name, callback and flag
        /// are set, in the found set it also holds the device's characteristic.
        /// </summary>
        protected class CharacteristicAccessor
        {
            public string FriendlyName;
            public Characteristic Characteristic;
            public Ble.Interface.GotDataDelegate Callback;
            public bool AutoSubscribe;
        }


        public BLEBaseService()
        {
            _supportedChars = new ConcurrentDictionary<string, CharacteristicAccessor>();
            _presentChars = new ConcurrentDictionary<string, CharacteristicAccessor>();
            CharsConfigured = false;
        }

        /// <summary>
        /// Registers or replaces the entry for a UUID; the key is lower-cased, so upper- and
        /// lower-case spellings are one entry. Registration must precede ConfigureChars, which only
        /// copies entries present at that moment. It also clears the ready and disposed flags.
        /// </summary>
        public void AddSupportedCharUuid(string Uuid, Ble.Interface.GotDataDelegate function,string charName = null,bool autoSubscribe=true)
        {
            Uuid = Uuid.ToLower();
            _supportedChars[Uuid] = new CharacteristicAccessor() { FriendlyName = charName, Callback = function, AutoSubscribe = autoSubscribe };
            _isReady = false;
            _isDisposed = false;
        }
        /// <summary>
        /// Keeps the device as ParentDevice and asks it for this service's characteristics. A null
        /// list returns false and leaves CharsConfigured unchanged. Otherwise each characteristic
        /// is stored under its UUID string with that string as fallback name; when the registry has
        /// the same key, its name, callback and auto-subscribe flag are copied, and auto-subscribe
        /// enables notify or indicate. Characteristics are processed concurrently, which the
        /// concurrent dictionaries allow.
        /// </summary>
        public async Task<bool> ConfigureChars(BLEBaseDevice connection)
        {
            ParentDevice = connection;
            BLEReceiver.Log.Verbose("Getting Characteristics for service " + ServiceUuid.ToString());
            List<Characteristic> chars = await connection.GetCharacteristics(ServiceUuid);
             
            if (chars!=null) {

                 // Every subscription is awaited, so they are done before CharsConfigured is set and
                 // true is returned, and an exception reaches the caller.
                 await Task.WhenAll(chars.Select( async (Characteristic ch) =>
                  {
                      string uuid = ch.GetUUID().ToString();
                      // Unregistered characteristics are stored too, so Read and the write methods
                      // can reach them even without a callback.
                      _presentChars[uuid] = new CharacteristicAccessor();
                      _presentChars[uuid].Characteristic = ch;
                      _presentChars[uuid].FriendlyName = uuid;

                      if(_supportedChars.ContainsKey(uuid))
                      {
                          // A null name, the default of AddSupportedCharUuid, or an empty one keeps
                          // the UUID fallback.
                          if(!string.IsNullOrEmpty(_supportedChars[uuid].FriendlyName))
                                _presentChars[uuid].FriendlyName = _supportedChars[uuid].FriendlyName;

                          _presentChars[uuid].Callback = _supportedChars[uuid].Callback;
                          _presentChars[uuid].AutoSubscribe = _supportedChars[uuid].AutoSubscribe;
                          
                          if(_presentChars[uuid].AutoSubscribe)
                            await EnableNotifyOrIndicate(uuid);
                      }

                  }));
                 CharsConfigured = true;
                 return true;
            }
            return false;

            

        }

        /// <summary>
        /// The base version only marks the service ready; a WaitUntilIsReady caller resumes within
        /// one polling interval afterwards.
        /// </summary>
        public virtual async Task Start(CancellationToken cancel)
        {
            _isReady = true;
        }
        
        /// <summary>
        /// Does nothing after Dispose, and only logs when the UUID is not among the found
        /// characteristics. Notify wins when both are supported; indicate is used only without
        /// notify. Nothing is enabled when the registry holds no callback for the UUID. The
        /// callback is attached after the enable call returns, and an exception from either is
        /// logged, not rethrown.
        /// </summary>
        public async Task EnableNotifyOrIndicate(string Uuid)
        {
          
            if (!_isDisposed)
            {
                
                var c = GetCharacteristic(Uuid);
                if (c != null)
                {
                    BLEReceiver.Log.Verbose("Setting up listener for characteristic " + GetFriendlyName(Uuid)+" "+Uuid);
                    try
                    {
                        if (c.HasFlag(GattCharacteristicProperties.Notify)&& _supportedChars[Uuid].Callback!=null)
                        {
                            await c.EnableNotifyOrIndicate(true, false);
                            c.OnGotData += _supportedChars[Uuid].Callback;
                        }
                        else if (c.HasFlag(GattCharacteristicProperties.Indicate) && _supportedChars[Uuid].Callback != null)
                        {
                            await c.EnableNotifyOrIndicate(false, true);
                            c.OnGotData += _supportedChars[Uuid].Callback;
                        }
                    }
                    catch (Exception e)
                    {
                       
                        string txt = "";
                        if(c==null)
                        {
                            txt += "currentChar is null ";
                        }
                        BLEReceiver.Log.Error("EnableNotifyOrIndicate Exception "+e.Message+" "+GetFriendlyName(Uuid)+ " " + txt);
                    }

                }
                else
                {
                    BLEReceiver.Log.Error(string.Format("Service {0} refers to characteristic that is null {1}", ServiceUuid, Uuid));
                }
            }
        }

        /// <summary>
        /// For each registered UUID that was also found and supports notify or indicate, detaches
        /// the callback and switches both off, blocking up to one second per characteristic. With
        /// no await inside, it runs to completion synchronously when called.
        /// </summary>
        public async Task DisableAllNotifyOrIndicate()
        {
            if (!_isDisposed && (_supportedChars.Count() > 0))
            {
                foreach (string uuid in _supportedChars.Keys)
                {
                    if (_presentChars.ContainsKey(uuid))
                    {
                        var item = _presentChars[uuid];

                        if (item.Characteristic.HasFlag(GattCharacteristicProperties.Notify) || item.Characteristic.HasFlag(GattCharacteristicProperties.Indicate))
                        {
                            BLEReceiver.Log.Verbose("Disabling Notify or indicate for Characteristic " + item.FriendlyName);
                            item.Characteristic.OnGotData -= item.Callback;
                            item.Characteristic.EnableNotifyOrIndicate(false, false).Wait(1000);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Throws FieldAccessException when the UUID is not among the found characteristics;
        /// otherwise returns the characteristic's own result for the write without response.
        /// </summary>
        public async Task<bool> WriteNoResp(string Uuid,byte[] data)
        {
            bool resp = false;
            var ch = GetCharacteristic(Uuid);
            if (ch!=null)
            {
                resp = await ch.WriteNoResp(data);
            }
            else
            {
                throw new System.FieldAccessException();
            }

            return resp;
        }

        /// <summary>
        /// Same as WriteNoResp, but the write waits for the device's response.
        /// </summary>
        public async Task<bool> WriteWithResp(string Uuid, byte[] data)
        {
            bool resp = false;
            var ch = GetCharacteristic(Uuid);
            if (ch != null)
            {
                resp = await ch.WriteWithResp(data);
            }
            else
            {
                throw new FieldAccessException();
            }
            return resp;
        }

        /// <summary>
        /// Never returns null: before configuration, for an unknown UUID, or when the
        /// characteristic yields null, the result is an empty array, so callers can test Length
        /// alone.
        /// </summary>
        public async Task<byte[]> Read(string Uuid)
        {
            byte[] data = null;
            if (CharsConfigured)
            {
                var ch = GetCharacteristic(Uuid);
                if (ch != null)
                {
                    data = await ch.Read();
                }
            }
            if (data == null)
                data = new byte[] { };
            return data;
        }

        /// <summary>
        /// Also false before configuration or for an unknown UUID, so false alone does not show
        /// that the device has indications off.
        /// </summary>
        public async Task< bool> AreIndicationsEnabled(string Uuid)
        {
            bool res = false;
            if (CharsConfigured)
            {
                var ch = GetCharacteristic(Uuid);
                if (ch != null)
                {
                    res = await ch.IndicateEnabled();
                }
            }
            return res;
        }

        /// <summary>
        /// Same rules as AreIndicationsEnabled, for notifications.
        /// </summary>
        public async Task<bool> AreNotificationsEnabled(string Uuid)
        {
            bool res = false;
            if (CharsConfigured)
            {
                var ch = GetCharacteristic(Uuid);
                if (ch != null)
                {
                    res = await ch.NotifyEnabled();
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the stored name, which is the UUID string when no name was registered; for a
        /// characteristic that was not found, the argument comes back exactly as passed, not
        /// lower-cased.
        /// </summary>
        public string GetFriendlyName(string Uuid)
        {
            if(IsCharacteristicPresent(Uuid))
            {
                return _presentChars[Uuid.ToLower()].FriendlyName;
            }
            return Uuid;
        }

        /// <summary>
        /// Polls the condition every frequency milliseconds. Throws TimeoutException if the timeout
        /// passes first, and the polling stops then. The default timeout of -1 waits indefinitely.
        /// </summary>
        protected static async Task WaitUntil(Func<bool> condition, int timeout = -1, int frequency = 25)
        {
            bool timedOut = false;
            var waitTask = Task.Run(async () => { while (!timedOut && !condition()) await Task.Delay(frequency); });

            // WhenAny returns whichever task ends first. Example: timeout 100, frequency 25,
            // condition never true: the delay finishes after about 100 ms, timedOut stops the
            // poller at its next check, and TimeoutException is thrown.
            if (waitTask != await Task.WhenAny(waitTask, Task.Delay(timeout)))
            {
                timedOut = true;
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Subclasses may override this to add conditions; the base value is set by Start and
        /// cleared by AddSupportedCharUuid and Dispose.
        /// </summary>
        public virtual bool IsReady
        {
            get
            {
                return (_isReady);
            }
        }

        /// <summary>
        /// Throws TimeoutException if IsReady stays false past timeOut milliseconds; -1 waits
        /// indefinitely.
        /// </summary>
        public async Task WaitUntilIsReady(int timeOut)
        {
            await WaitUntil(() => { return IsReady; }, timeOut);
        }

        

        /// <summary>
        /// These BitConverter helpers read in machine byte order from start and throw when too few
        /// bytes remain; on little-endian hardware bytes 34 12 give 0x1234.
        /// </summary>
        protected UInt16 ConvertDataToUshort(byte[] data, int start=0)
        {
            return (BitConverter.ToUInt16(data, start));
        }

        protected Int16 ConvertDataToShort(byte[] data, int start = 0)
        {
            return (BitConverter.ToInt16(data, start));
        }
        protected UInt32 ConvertDataToUint(byte[] data, int start = 0)
        {
            return (BitConverter.ToUInt32(data, start));
        }
        protected Int32 ConvertDataToInt(byte[] data, int start = 0)
        {
            return (BitConverter.ToInt32(data, start));
        }
        protected float ConvertDataToFloat(byte[] data, int start = 0)
        {
            return (BitConverter.ToSingle(data, start));
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise the bytes from start on are decoded
        /// with the platform default encoding, and a start past the end yields an empty string
        /// because Skip yields nothing.
        /// </summary>
        protected string ConvertDataToString(byte[] data, int start=0)
        {
            if (data != null && data.Length>0)
                return (System.Text.Encoding.Default.GetString(data.Skip(start).ToArray()));

            return (string.Empty);
        }

        /// <summary>
        /// Writes machine byte order, so 1u becomes 01 00 00 00 on little-endian hardware, the
        /// inverse of ConvertDataToUint.
        /// </summary>
        protected byte[] ConvertUintToData(uint value)
        {
            return BitConverter.GetBytes(value);
        }

        protected byte[] ConvertShortToData(short value)
        {
            return BitConverter.GetBytes(value);
        }


        /// <summary>
        /// DisableAllNotifyOrIndicate has to run before _isDisposed is set, because it does nothing
        /// once that flag is true. After this method, both dictionaries and the GATT service
        /// reference are null.
        /// </summary>
        public virtual void Dispose()
        {

            
            //If these call fail its because the device is disconnected and doesn't matter
            DisableAllNotifyOrIndicate();

            _isReady = false;
            _isDisposed = true;

            foreach(var item in _presentChars.Values)
            {
                item.Characteristic.Dispose();
            }
            CharsConfigured = false;
            // Only the GATT service disposal is guarded; an error there is logged and the
            // remaining cleanup still runs.
            try
            {
                GattDeviceService.Dispose();
            }
            catch (Exception e)
            {
                BLEReceiver.Log.Error("Error disposing Service " + e.Message);
            }

            _presentChars = null;
            _supportedChars = null;
            _gattDeviceService = null;
            ParentDevice = null;
        }
        /// <summary>
        /// Lower-cases the query so it matches registry-derived keys regardless of the caller's
        /// casing.
        /// </summary>
        public bool IsCharacteristicPresent(string uuid)
        {
            string lcUid = uuid.ToLower();
            return _presentChars.ContainsKey(lcUid);
        }
        private Characteristic GetCharacteristic(string uuid)
        {
            string lcUuid = uuid.ToLower();
            if (IsCharacteristicPresent(lcUuid))
            {
                return _presentChars[lcUuid].Characteristic;
            }
            return null;
        }

        /// <summary>
        /// A no-op when no handler is subscribed.
        /// </summary>
        public void FireMeasurementChangedEvent(Type iface)
        {
            MeasurementChangedEvent?.Invoke(this, iface);
        }

    }
}
