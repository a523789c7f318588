/*
 * Connects to Bluetooth LE fitness sensors and controllers and exposes them through one static
 * facade of events, device-info properties and control commands. AddDevice and FilterDevice set
 * which device types and addresses are accepted, so they belong before Start. Start and Update run
 * timed advertisement searches, and each advertisement goes through AdvertisingFound.
 * AdvertisingFound locks the device type, checks the expected address, connects, registers each
 * service interface in CurrentDevices and subscribes the measurement handlers. The handlers turn
 * readings into public events for the preferred device, and the setters send commands to preferred
 * devices. After every connect, disconnect, filter change or Close, the sport type is worked out
 * again and announced only when it changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;

using Ble.Win10;
using Ble.Interface;
using Ble.Devices;
using Ble.Devices.Services;
using Google.Protobuf;

namespace BLEReceiver
{
    /// <summary>
    /// All state is static, so the whole program shares one receiver, one search and one set of
    /// connected devices.
    /// </summary>
    public static class BLE_Receiver
    {
        /// <summary>
        /// Passed as the timeout to every enumeration that Start and Update begin, in whatever unit
        /// AdListener.Enumerate takes.
        /// </summary>
        const int MAX_AWAIT_TIME = 1000;
        /// <summary>
        /// Replaced at the start of each search; connectNewDevice also hands its token to
        /// dev.Start, so a later search cancels the token that devices connected during the
        /// previous search were started with.
        /// </summary>
        static CancellationTokenSource _cancelSearch;
        static AdListener _adListener;
        static Adaptor _adaptor;
        /// <summary>
        /// Maps each device type to the one address accepted for it, where 0 means any address; a
        /// type with no entry is dismissed in AdvertisingFound.
        /// </summary>
        static Dictionary<DeviceFactory.SensorDeviceType, ulong> _expectedDevices;
        /// <summary>
        /// True while an advertisement of that type is being connected; a missing key counts as
        /// unlocked, and other advertisements of the same type are dropped until the flag clears.
        /// </summary>
        static Dictionary<DeviceFactory.SensorDeviceType, bool> _deviceSearchLocked;

        /// <summary>
        /// Bit flags ORed into BLEReceiverDeviceInfo.CapabilitiesMap by BuildDeviceInfo; for
        /// example, a device with native gearing and a haptic service gets 0x80 | 0x01 = 0x81.
        /// </summary>
        public enum Capabilities
        {
            ROAD_FEEL = 0x01,
            CADENCE_IS_HALVED = 0x08,
            NATIVE_GEARS = 0x80,
        }

        /// <summary>
        /// A default value has Present false and null or zero in every other field, and that is
        /// what callers get when no connected preferred device exists, so test Present first.
        /// </summary>
        public struct BLEReceiverDeviceInfo
        {
            public Byte[] DeviceAddress;
            public string DeviceName;
            public string ManufacturerName;
            public string SerialNum;
            public string ModelNum;
            public string SwVersion;
            /// <summary>
            /// The device's SensorDeviceType cast to a byte, the same numbering that AddDevice and
            /// FilterDevice accept.
            /// </summary>
            public Byte DeviceType;
            /// <summary>
            /// Copied from the DeviceScore that chose this device as preferred.
            /// </summary>
            public Byte Score;
            public bool Present;
            public byte CapabilitiesMap;
        }
        /// <summary>
        /// Announced through SportChangeEvent; Unknown when no unfiltered preferred device settles
        /// the sport.
        /// </summary>
        public enum SportType
        {
            Unknown = 0x00,
            Running = 0x13, //IFTMS
            Rowing = 0x16, //IFTMS
            Cycling = 0x19, // IFTMS
        };
        /// <summary>
        /// Forwards to the shared Log level, which the static constructor sets to Information.
        /// </summary>
        public static Log.LogLevels LogLevel
        {
            get
            {
                return Log.LogLevel;
            }
            set
            {
                Log.LogLevel = value;
                Log.Information($"Log level set to {value}");
            }
        }
        public delegate void SportChangeDelegate(SportType sport);
        /// <summary>
        /// Each measurement delegate receives device info built afresh for that event and the UUID
        /// of the service that produced the value.
        /// </summary>
        public delegate void SpeedChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, float speed);
        public delegate void CadenceChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, byte cadence);
        public delegate void PowerChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, Int16 power);
        public delegate void HeartRateChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, UInt16 heartRate, UInt16 energy, UInt16 RRinterval);
        public delegate void SteeringChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, Single steerAngle, Int32 steerRawvalue);
        public delegate void BrakingChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, byte brakingLevelValue);
        /// <summary>
        /// longPress is a flag set at press time, while the release delegate carries the time the
        /// key was held.
        /// </summary>
        public delegate void KeyPadPressDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, GamePadKeyMap.GamePadKey key, bool longPress);
        public delegate void KeyPadReleaseDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, GamePadKeyMap.GamePadKey key, long timePressed);
        public delegate void StrideLengthChangeDelegate(BLEReceiverDeviceInfo device, Guid serviceGuid, float strideLength);
        public delegate void BLEDeviceConnectionDelegate(BasicDeviceInfo device);

        /// <summary>
        /// Raised only by the handlers below and by UpdateSportType, each through a
        /// null-conditional invoke, so having no subscriber is allowed.
        /// </summary>
        public static event SportChangeDelegate SportChangeEvent;
        public static event SpeedChangeDelegate SpeedChangeEvent;
        public static event CadenceChangeDelegate CadenceChangeEvent;
        public static event PowerChangeDelegate PowerChangeEvent;
        public static event HeartRateChangeDelegate HeartRateChangeEvent;
        public static event SteeringChangeDelegate SteerChangeEvent;
        public static event BrakingChangeDelegate BrakeChangeEvent;
        public static event KeyPadPressDelegate KeyPressEvent;
        public static event KeyPadReleaseDelegate KeyReleaseEvent;
        public static event StrideLengthChangeDelegate StrideLengthChangeEvent;

        /// <summary>
        /// Connected is raised after every service of the device is registered; Disconnected is
        /// raised after removal and after the sport has been recomputed.
        /// </summary>
        public static event BLEDeviceConnectionDelegate DeviceConnectedEvent;
        public static event BLEDeviceConnectionDelegate DeviceDisconnectedEvent;



        /// <summary>
        /// Set from the result of Start and cleared by Close; Update does nothing while it is
        /// false.
        /// </summary>
        static bool Started = false;
        /// <summary>
        /// The last sport announced; UpdateSportType compares against it so SportChangeEvent fires
        /// only on a change.
        /// </summary>
        static SportType _currentSport;

        /// <summary>
        /// Runs once before the first member is used. The supported service UUIDs are added after
        /// DeviceFilter is assigned, because the call writes into that filter instance.
        /// </summary>
        static BLE_Receiver()
        {
            Log.LogLevel = Log.LogLevels.Information;
            _expectedDevices = new Dictionary<DeviceFactory.SensorDeviceType, ulong>();
            _deviceSearchLocked = new Dictionary<DeviceFactory.SensorDeviceType, bool>();
            _adListener = new AdListener();
            _adaptor = new Adaptor();
            _adListener.DeviceFilter = new DeviceFilter();
            _deviceReadyForNextCommand = true;
            _currentSport = SportType.Unknown;
            ServiceFactory.AddSupportedServiceUuidToFilter(_adListener.DeviceFilter);
        }

        /// <summary>
        /// Unsupported types return false and store nothing. A second call for the same type
        /// overwrites the first, so each type has at most one expected address, and passing 0
        /// accepts any address of that type.
        /// </summary>
        public static bool AddDevice(byte dt, ulong deviceAddress)
        {
            var devicetype = (DeviceFactory.SensorDeviceType)dt;
            if( DeviceFactory.DeviceTypeSupported(devicetype))
            {
                _expectedDevices[devicetype] = deviceAddress;
                // X12 prints the address as 12 hex digits, which is the 48-bit device address
                // width.
                Log.Verbose($"Adding support for device {devicetype} address {deviceAddress:X12}");
                return true;
            }

            return false;
        }
        /// <summary>
        /// Colons are stripped and the rest is parsed as base 16, so "AA:BB:CC:DD:EE:FF" becomes
        /// 0xAABBCCDDEEFF. Non-hex characters or more than 16 digits make Convert throw, and a null
        /// string throws at Replace.
        /// </summary>
        public static bool AddDevice(byte dt, string deviceAddressStr)
        {
            ulong deviceAddress = Convert.ToUInt64(deviceAddressStr.Replace(":", ""), 16);
            return AddDevice(dt, deviceAddress);
        }


        /// <summary>
        /// Maps the function byte to a service interface and adds a type filter for it in
        /// DeviceFactory. An unmatched function, braking for example, leaves status false. The
        /// sport is recomputed in every case, because filters change which devices
        /// SelectSportFromDevices counts.
        /// </summary>
        public static bool FilterDevice(byte df, byte dt)
        {
            bool status = false;
            var functiontype = (DeviceFactory.DeviceFunctionType)df;
            var devicetype = (DeviceFactory.SensorDeviceType)dt;

            switch (functiontype)
            {
                case DeviceFactory.DeviceFunctionType.Power:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IPowerService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.Resistance:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IFTMSControlService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.HeartRate:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IHeartRateService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.Cadence:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(ICadenceService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.Steering:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IBikeSteeringService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.Controls:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IKeyPadService), devicetype);
                    break;
                case DeviceFactory.DeviceFunctionType.RunningSpeed:
                    status = DeviceFactory.AddDeviceTypeFilter(typeof(IRunningService), devicetype);
                    break;
            }

            UpdateSportType();
            return status;
        }
        
        


        /// <summary>
        /// Runs one full search and stores its success in Started; if the search fails, Update
        /// keeps returning false until Start succeeds.
        /// </summary>
        public async static Task<bool> Start()
        {
            Started = await SearchAdvertisings(MAX_AWAIT_TIME);
            Log.Verbose($"Starting BLE Receiver. result:{Started}");
            return Started;
        }

        /// <summary>
        /// Meant to be called repeatedly: it returns false before a successful Start, starts a new
        /// search once the last one has finished, and otherwise returns true at once without
        /// waiting.
        /// </summary>
        public async static Task<bool> Update()
        {
            if (!Started)
                return false;

            if (!_advertisingSearchInProgress)
                return await SearchAdvertisings(MAX_AWAIT_TIME);
            else
                return Started;
        }

        /// <summary>
        /// Clears Started so Update stops searching, and recomputes the sport. Close itself does
        /// not remove devices from CurrentDevices; that happens only in DisconnectDevice.
        /// </summary>
        public static void Close()
        {
            CurrentDevices.ApplyToAll(async (BLEBaseDevice device) =>
            {
                if (device != null)
                    await device.Disconnect();
            });
            Started = false;
            UpdateSportType();
            Log.Verbose("BLE_Receiver Closed");
        }

        /// <summary>
        /// Takes only the first preferred device for the interface; an empty list yields default
        /// info with Present false.
        /// </summary>
        static BLEReceiverDeviceInfo GetDeviceInfoForServiceType(Type type)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(type).FirstOrDefault();

            return BuildDeviceInfo(ds);
        }

        /// <summary>
        /// Each of these properties builds a new struct on every read, so the data reflects the
        /// device at the moment of reading.
        /// </summary>
        public static BLEReceiverDeviceInfo SteeringDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IBikeSteeringService));
            }
        }

        public static BLEReceiverDeviceInfo FitnessMachineDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IFTMSControlService));
            }
        }

        public static BLEReceiverDeviceInfo BrakingDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IBikeBrakingService));
            }
        }

        public static BLEReceiverDeviceInfo PowerDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IPowerService));
            }
        }

        public static BLEReceiverDeviceInfo HeartRateDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IHeartRateService));
            }
        }

        public static BLEReceiverDeviceInfo RunningDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IRunningService));
            }
        }

        public static BLEReceiverDeviceInfo KeyPadDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IKeyPadService));
            }
        }

        /// <summary>
        /// AdvertisingFound registers virtual power under the SPD and CAD types rather than under
        /// the device's own type.
        /// </summary>
        public static BLEReceiverDeviceInfo VirtualPowerDeviceInfo
        {
            get
            {
                return GetDeviceInfoForServiceType(typeof(IVirtualPowerService));
            }
        }

        /// <summary>
        /// Walks the preferred cadence devices in preference order and takes the first one whose
        /// service reports IsCadenceSupported. If none qualifies, the result has Present false,
        /// even when cadence devices are connected.
        /// </summary>
        public static BLEReceiverDeviceInfo CadenceDeviceInfo
        {
            get
            {
                DeviceFactory.DeviceScore bestScore = null;
                foreach( var ds in CurrentDevices.GetPreferredDevicesForServiceType(typeof(ICadenceService)))
                {
                    // The cast yields null when the device has no such service, which the next
                    // check handles.
                    var svc = (ICadenceService)ds.Device.GetService(typeof(ICadenceService));
                    
                    if (svc!= null && svc.IsCadenceSupported) // We need a  a device with a cadence sensor so we do not pick the virtual cadence
                    {
                        bestScore = ds;
                        break;
                    }
                }
                return BuildDeviceInfo(bestScore);
            }
        }

        /// <summary>
        /// Unknown function bytes return default info with Present false; braking and virtual power
        /// are reachable only through their properties.
        /// </summary>
        public static BLEReceiverDeviceInfo GetDeviceInfoByFunction(byte devicefunction)
        {
            BLEReceiverDeviceInfo info = new BLEReceiverDeviceInfo();
            switch ((DeviceFactory.DeviceFunctionType)devicefunction)
            {
                case DeviceFactory.DeviceFunctionType.Power:
                    info = PowerDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.Resistance:
                    info = FitnessMachineDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.HeartRate:
                    info = HeartRateDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.Cadence:
                    info = CadenceDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.Steering:
                    info = SteeringDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.Controls:
                    info = KeyPadDeviceInfo;
                    break;
                case DeviceFactory.DeviceFunctionType.RunningSpeed:
                    info = RunningDeviceInfo;
                    break;

            }
            return info;
        }

        /// <summary>
        /// A null score, or a device that is still listed but no longer connected, gives default
        /// info with Present false. Device Information Service fields stay null when that service
        /// is absent.
        /// </summary>
        static BLEReceiverDeviceInfo BuildDeviceInfo(DeviceFactory.DeviceScore ds)
        {
            BLEReceiverDeviceInfo info = new BLEReceiverDeviceInfo();
            if ((ds != null) && (ds.Device.IsConnected))
            {
                info.Present = true;
                info.DeviceAddress = ds.Device.GapAddr;
                info.DeviceName = ds.Device.BasicDeviceInfo.Name;
                info.DeviceType = (byte)ds.Device.DeviceType;
                info.Score = ds.Score;
                // Looked up by UUID rather than by interface and cast to the concrete DIService
                // type.
                var infoSvc = (DIService)ds.Device.GetService(ServiceFactory.DIS_UUID);
                if (infoSvc != null)
                {
                    info.ManufacturerName = infoSvc.ManufacturerName;
                    info.ModelNum = infoSvc.ModelNumber;
                    info.SerialNum = infoSvc.SerialNumber;
                    info.SwVersion = infoSvc.SoftwareRevision; // This is the firmware that runs on the device
                }

                // Capability bits are built from zero on each call, so a flag is present only
                // while its service is.
                info.CapabilitiesMap = 0;

                // Set the spin feature
                var ctrlService = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                // This is the same HasNativeGearing test SetGearRatio uses to decide whether to
                // send a gear ratio.
                if (ctrlService != null && ctrlService.HasNativeGearing)
                {
                    info.CapabilitiesMap |= (byte)Capabilities.NATIVE_GEARS; // Has Native Gears
                }

                // Set the road feel feature
                var roadSvc = (IHapticFeedbackService)ds.Device.GetService(typeof(IHapticFeedbackService));
                // The flag only means a haptic service exists; SetRoadFeel and SetHapticFeedback
                // send to every preferred haptic device.
                if (roadSvc != null) // Real road feel if available
                {
                    info.CapabilitiesMap |= (byte)Capabilities.ROAD_FEEL; // Has Road feel
                }

                // Set the cadence is doubled feature
                var cadService = (ICadenceService)ds.Device.GetService(typeof(ICadenceService));
                // Only the RSCService implementation sets bit 0x08; every other cadence service
                // leaves it clear.
                if (cadService!=null && cadService is RSCService) // RSC uses only one foot, so the cadence must be doubled.
                {
                    info.CapabilitiesMap |= (byte)Capabilities.CADENCE_IS_HALVED;
                }
                
            }
            return info;
        }

        /// <summary>
        /// Ignores callbacks in which the service acts as another interface. Unlike the other
        /// handlers, it scans all preferred steering devices and raises only for the service's own
        /// parent, and only when the service is that device's preferred steering service. A device
        /// with two steering-capable services therefore reports through one of them.
        /// </summary>
        static void HandleSteeringChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(IBikeSteeringService))
            {
                var steerSvc = (IBikeSteeringService)service;
                var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IBikeSteeringService));
                foreach (var d in ds)
                {
                    if ((service.ServiceUuid == d.Device.PreferredService(typeof(IBikeSteeringService))) &&
                        steerSvc.IsSteeringValid &&
                        d.Device == service.ParentDevice)
                    {
                        SteerChangeEvent?.Invoke(BuildDeviceInfo(d), service.ServiceUuid, steerSvc.SteerAngle, steerSvc.SteerRawValue);
                    }
                }
            }
        }

        /// <summary>
        /// The event is raised only when the reading is valid and the device chosen as the
        /// preferred source for this service is the one that sent it; readings from non-preferred
        /// devices are dropped.
        /// </summary>
        static void HandleBrakingChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(IBikeBrakingService))
            {
                var brakeSvc = (IBikeBrakingService)service;
                var ds = CurrentDevices.PreferredSourceDeviceAndServiceType(service, typeof(IBikeBrakingService));
          
                if (brakeSvc.IsBrakingValid && ds != null && ds.Device == service.ParentDevice)
                {
                    BrakeChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, brakeSvc.BrakingForce);
                }
            }
        }

        /// <summary>
        /// Only IsHeartRateValid is checked; energy and RR interval are passed as the service holds
        /// them in the same event.
        /// </summary>
        static void HandleHeartRateChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(IHeartRateService))
            {
                var hrSvc = (IHeartRateService)service;
                var ds = CurrentDevices.PreferredSourceDeviceAndServiceType(service, typeof(IHeartRateService));

                if (hrSvc.IsHeartRateValid && ds != null && ds.Device == service.ParentDevice)
                {
                    HeartRateChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, hrSvc.HeartRate, hrSvc.Energy, hrSvc.RRInterval);
                }
            }
        }

        /// <summary>
        /// Power and speed are checked on their own, so one callback raises zero, one or two
        /// events, and device info is rebuilt for each.
        /// </summary>
        static void HandlePowerChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(IPowerService))
            {
                var pwrSvc = (IPowerService)service;
                var ds = CurrentDevices.PreferredSourceDeviceAndServiceType(service, typeof(IPowerService));

                if (ds != null && ds.Device == service.ParentDevice)
                {
                    if (pwrSvc.IsPowerValid)
                    {
                        PowerChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, pwrSvc.Power);
                    }

                    if (pwrSvc.IsSpeedValid)
                    {
                        SpeedChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, pwrSvc.Speed);
                    }
                }
            }
        }

        /// <summary>
        /// Same preferred-source rule as the other handlers; a reading whose IsCadenceValid is
        /// false raises nothing.
        /// </summary>
        static void HandleCadenceChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(ICadenceService))
            {
                var cadSvc = (ICadenceService)service;
                var ds = CurrentDevices.PreferredSourceDeviceAndServiceType(service, typeof(ICadenceService));

                if (cadSvc.IsCadenceValid && ds != null && ds.Device == service.ParentDevice)
                {
                    CadenceChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, cadSvc.Cadence);
                }
            }
        }
        
        /// <summary>
        /// One callback can raise up to three events, always in the order speed, cadence, stride
        /// length. Running cadence goes through the same CadenceChangeEvent as bike cadence.
        /// </summary>
        static void HandleRunningChangedEvent(BLEBaseService service, Type actingAs)
        {
            if (actingAs == typeof(IRunningService))
            {
                var runSvc = (IRunningService)service;
                var ds = CurrentDevices.PreferredSourceDeviceAndServiceType(service, typeof(IRunningService));

                if (ds != null && ds.Device == service.ParentDevice)
                {
                    if (runSvc.IsSpeedValid)
                    {
                        SpeedChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, runSvc.Speed);
                    }

                    if (runSvc.IsCadenceValid)
                    {
                        CadenceChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, runSvc.Cadence);
                    }

                    if (runSvc.IsStrideLengthValid)
                    {
                        StrideLengthChangeEvent?.Invoke(BuildDeviceInfo(ds), service.ServiceUuid, runSvc.StrideLengthMeters);
                    }
                }
            }
        }

        /// <summary>
        /// Key events are attributed to the first preferred keypad device, whichever keypad sent
        /// them. With no preferred keypad left, for example when keypads are filtered, a key raises
        /// nothing.
        /// </summary>
        static void HandleKeyPadKeyPress(GamePadKeyMap.GamePadKey key, bool longPress)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IKeyPadService)).FirstOrDefault();
            if (ds == null)
                return;
            var info = BuildDeviceInfo(ds);
            // The GUID is the attributed device's preferred keypad service, which need not be the
            // service that fired the key.
            var guid = ds.Device.PreferredService(typeof(IKeyPadService));
            KeyPressEvent?.Invoke(info, guid, key, longPress);
        }

        /// <summary>
        /// Mirrors HandleKeyPadKeyPress, passing the key map's duration on as timePressed.
        /// </summary>
        static void HandleKeyPadKeyRelease(GamePadKeyMap.GamePadKey key, long duration)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IKeyPadService)).FirstOrDefault();
            if (ds == null)
                return;
            var info = BuildDeviceInfo(ds);
            var guid = ds.Device.PreferredService(typeof(IKeyPadService));
            KeyReleaseEvent?.Invoke(info, guid, key, duration);
        }

        /// <summary>
        /// Checks in fixed priority: the fitness machine first (treadmill gives Running, indoor
        /// bike gives Cycling, anything else falls through), then a power meter for Cycling, then a
        /// running sensor for Running. Each step looks only at the first preferred device and skips
        /// it when its type is filtered for that interface. With a treadmill and a power meter both
        /// connected, the result is Running.
        /// </summary>
        static SportType SelectSportFromDevices()
        {
            //if there any not filtered, then decide if that device says cycle or run
            var preferedScore = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if (preferedScore != null && preferedScore.Device.HasServiceOfType(typeof(IFTMSControlService)))
            {
                if (!DeviceFactory.IsDeviceTypeFiltered(typeof(IFTMSControlService), preferedScore.Device.DeviceType))
                {
                    var ctrlSvc = (IFTMSControlService)preferedScore.Device.GetService(typeof(IFTMSControlService));
                    // HasServiceOfType was checked above, so this lookup is expected to find the
                    // service.
                    if (ctrlSvc.IsTreadMill)
                        return SportType.Running;
                    else if (ctrlSvc.IsIndoorBike)
                        return SportType.Cycling;
                }
            }

            preferedScore = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IPowerService)).FirstOrDefault();
            if (preferedScore != null && preferedScore.Device.HasServiceOfType(typeof(IPowerService)))
            {
                if (!DeviceFactory.IsDeviceTypeFiltered(typeof(IPowerService), preferedScore.Device.DeviceType))
                    return SportType.Cycling; // This is a power meter so lets assume it's a bike
            }

            preferedScore = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IRunningService)).FirstOrDefault();
            if (preferedScore != null && preferedScore.Device.HasServiceOfType(typeof(IRunningService)))
            {
                if (!DeviceFactory.IsDeviceTypeFiltered(typeof(IRunningService), preferedScore.Device.DeviceType))
                    return SportType.Running;
            }

            return SportType.Unknown;
        }


        /// <summary>
        /// One busy flag shared by SetWeight, SetSimulationParameters, SetPowerTarget,
        /// SetBasicResistance and SetGearRatio. A command that arrives while another is awaited is
        /// dropped, not queued. SetPowerCurveParams and the haptic setters ignore it.
        /// </summary>
        static bool _deviceReadyForNextCommand = true;

        /// <summary>
        /// Declared async void, so callers cannot await it or see its completion. Weights are sent
        /// only to indoor bikes, though the busy flag is set for any fitness machine.
        /// </summary>
        public async static void SetWeight(float userWeight, float VehicleWeight)
        {
            if (!_deviceReadyForNextCommand)
                return;

            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if(ds !=null)
            {
                var ctrlSvc = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                if (ctrlSvc != null)
                {
                    _deviceReadyForNextCommand = false;
                    if (ctrlSvc.IsIndoorBike)
                        await ctrlSvc.SetWeights(userWeight, VehicleWeight);
                    
                    _deviceReadyForNextCommand = true;
                }
            }
        }

        /// <summary>
        /// An indoor bike gets all parameters, a treadmill gets only slope as incline, and other
        /// machines get nothing. The service call takes windSpeed before terrainFriction, so the
        /// order differs from this method's own parameters.
        /// </summary>
        public async static Task SetSimulationParameters(float slope, float terrainFriction, float windDragCoeff, float windSpeed, float draftingCoeff)
        {
            if (!_deviceReadyForNextCommand)
                return;

            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if (ds != null)
            {
                var ctrlSvc = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                if (ctrlSvc != null)
                {
                    _deviceReadyForNextCommand = false;
                    if(ctrlSvc.IsIndoorBike)
                        await ctrlSvc.SetSimulationParameters(slope, windSpeed, terrainFriction, windDragCoeff, draftingCoeff);
                    else if (ctrlSvc.IsTreadMill)
                        await ctrlSvc.SetIncline(slope);

                    _deviceReadyForNextCommand = true;
                }
            }
        }

        /// <summary>
        /// Sent to the preferred fitness machine whatever its kind, bike or treadmill.
        /// </summary>
        public async static Task SetPowerTarget(Int16 power)
        {
            if (!_deviceReadyForNextCommand)
                return;

            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if (ds != null)
            {
                var ctrlSvc = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                if (ctrlSvc != null)
                {
                    _deviceReadyForNextCommand = false;
                    await ctrlSvc.SetPowerTarget(power);
                    _deviceReadyForNextCommand = true;
                }
            }
        }

        /// <summary>
        /// resistancePct is forwarded unchecked; its valid range is left to the service.
        /// </summary>
        public async static Task SetBasicResistance(byte resistancePct)
        {
            if (!_deviceReadyForNextCommand)
                return;

            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if (ds != null)
            {
                var ctrlSvc = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                if (ctrlSvc != null)
                {
                    _deviceReadyForNextCommand = false;
                    await ctrlSvc.SetBasicResistance(resistancePct);
                    _deviceReadyForNextCommand = true;
                }
            }
        }

        /// <summary>
        /// With no native gearing nothing is sent and the busy flag is never touched, so the call
        /// returns without any effect.
        /// </summary>
        public async static Task SetGearRatio(float gearRatio)
        {
            if (!_deviceReadyForNextCommand)
                return;

            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IFTMSControlService)).FirstOrDefault();
            if (ds != null)
            {
                var ctrlSvc = (IFTMSControlService)ds.Device.GetService(typeof(IFTMSControlService));
                if (ctrlSvc != null)
                {
                    if (ctrlSvc.HasNativeGearing)
                    {
                        _deviceReadyForNextCommand = false;
                        await ctrlSvc.SetGearRatio(gearRatio);
                        _deviceReadyForNextCommand = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously and sends the four coefficients and the limit, unchanged, to the
        /// first preferred virtual power device only.
        /// </summary>
        public static void SetPowerCurveParams(float A, float B, float C, float D, UInt16 powerLimit)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IVirtualPowerService)).FirstOrDefault();
            if (ds != null)
            {
                var ctrlSvc = (IVirtualPowerService)ds.Device.GetService(typeof(IVirtualPowerService));
                if (ctrlSvc != null)
                {
                    ctrlSvc.SetPowerCurveCoefficients(A, B, C, D, powerLimit);
                }
            }
        }

        /// <summary>
        /// Sends to every preferred haptic device, not just the first. The method contains no
        /// await, so the returned task has already completed when it returns.
        /// </summary>
        public static async Task SetRoadFeel(RoadFeel roadFeel, byte intensity, float speed)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IHapticFeedbackService));
            foreach (var d in ds)
            {
               
                var hapSvc = (IHapticFeedbackService)d.Device.GetService(typeof(IHapticFeedbackService));
                if (hapSvc != null)
                {
                    hapSvc.SetRoadFeel(roadFeel, intensity, speed);
                }
            }
        }

        /// <summary>
        /// Uses HapticPan.Both for callers that do not choose a pan.
        /// </summary>
        public static async Task SetHapticFeedback(Int16 hapticFeedbackValue)
        {
            await SetHapticFeedback(hapticFeedbackValue, HapticPan.Both);
        }
        /// <summary>
        /// Every preferred haptic device gets the same value and pan, in preference order.
        /// </summary>
        public static async Task SetHapticFeedback(Int16 hapticFeedbackValue, HapticPan pan)
        {
            var ds = CurrentDevices.GetPreferredDevicesForServiceType(typeof(IHapticFeedbackService));
            foreach (var d in ds)
            {

                var hapSvc = (IHapticFeedbackService)d.Device.GetService(typeof(IHapticFeedbackService));
                if (hapSvc != null)
                {
                    hapSvc.SetHapticFeedback(hapticFeedbackValue, pan);
                }
            }
        }

        #region AdvertisementSearch
        /// <summary>
        /// True for the whole of an enumeration; Update reads it so searches do not overlap, though
        /// Start does not check it.
        /// </summary>
        static bool _advertisingSearchInProgress = false;
        static bool _cadenceHandled = false;

        /// <summary>
        /// Each call cancels the source of the previous search, if any, and enumerates
        /// advertisements with a new one. A failed enumeration returns false and clears the
        /// in-progress flag, so Update can search again.
        /// </summary>
        static async Task<bool> SearchAdvertisings(int timeout)
        {
            // The old source is cancelled before it is replaced, which also reaches devices whose
            // Start received its token.
            _cancelSearch?.Cancel();
            _cancelSearch = new CancellationTokenSource();
            _advertisingSearchInProgress = true;
            try
            {
                // AdvertisingFound is async void, so each callback returns at its first await and
                // connection work can go on after Enumerate has finished.
                await _adListener.Enumerate(timeout, _cancelSearch.Token, AdvertisingFound);
            }
            catch (Exception e)
            {
                Log.Error("SearchAdvertisings error enumerating " + e.Message + ", can't connect");
                _advertisingSearchInProgress = false;
                return false;
            }

            _advertisingSearchInProgress = false;
            return true;
        }



        /// <summary>
        /// A null from the factory means the advertisement matches no supported device and is
        /// ignored without touching any lock. The type lock is checked and taken before the first
        /// await, so a second advertisement of that type arriving during the connection finds it
        /// locked.
        /// </summary>
        static async void AdvertisingFound(AdvertisedInfo adInfo)
        {
            BLEBaseDevice dev = DeviceFactory.GetDeviceForAdvertisement(adInfo);
            if (dev == null)
                return;

            

            if ((_deviceSearchLocked.ContainsKey(dev.DeviceType)) && (_deviceSearchLocked[dev.DeviceType]))
            {
                Log.Warning($"There is already a device of type {dev.DeviceType} initiating connection");
                // dev is nulled so the rest is skipped; this also keeps the final unlock from
                // clearing the lock held by the attempt in progress.
                _adListener.RemoveWaiters(adInfo.Address);
                dev = null;
            }
            else
            {
                _deviceSearchLocked[dev.DeviceType] = true;
            }

            if (dev != null)
            {
                if (_expectedDevices.ContainsKey(dev.DeviceType))
                {
                    // An expected address of 0 accepts the first device of the type; after
                    // AddDevice(type, 0xAABBCCDDEEFF) only that exact address connects.
                    if ((_expectedDevices[dev.DeviceType] == 0) ||
                        (_expectedDevices[dev.DeviceType] == adInfo.Address))
                    {
                        var result = await connectNewDevice(dev, adInfo.Address);
                        if (result)
                        {
                            // Each interface is registered separately in CurrentDevices, keyed by
                            // interface and device type, so one device can be listed under several
                            // roles.
                            if (dev.HasServiceOfType(typeof(IBikeSteeringService)))
                            {
                                CurrentDevices.Add(typeof(IBikeSteeringService), dev.DeviceType, dev);
                                dev.GetService(typeof(IBikeSteeringService)).MeasurementChangedEvent += HandleSteeringChangedEvent;
                            }
                            if (dev.HasServiceOfType(typeof(IBikeBrakingService)))
                            {
                                CurrentDevices.Add(typeof(IBikeBrakingService), dev.DeviceType, dev);
                                dev.GetService(typeof(IBikeBrakingService)).MeasurementChangedEvent += HandleBrakingChangedEvent;
                            }
                            if (dev.HasServiceOfType(typeof(IHeartRateService)))
                            {
                                CurrentDevices.Add(typeof(IHeartRateService), dev.DeviceType, dev);
                                dev.GetService(typeof(IHeartRateService)).MeasurementChangedEvent += HandleHeartRateChangedEvent;
                            }
                            // Fitness machine control gets no measurement handler; it is used only
                            // as a command target and for sport selection.
                            if (dev.HasServiceOfType(typeof(IFTMSControlService)))
                            {
                                CurrentDevices.Add(typeof(IFTMSControlService), dev.DeviceType, dev);
                            }
                            if (dev.HasServiceOfType(typeof(IPowerService)))
                            {
                                CurrentDevices.Add(typeof(IPowerService), dev.DeviceType, dev);
                                dev.GetService(typeof(IPowerService)).MeasurementChangedEvent += HandlePowerChangedEvent;
                            }
                            if (dev.HasServiceOfType(typeof(ICadenceService)))
                            {
                                CurrentDevices.Add(typeof(ICadenceService), dev.DeviceType, dev);
                                dev.GetService(typeof(ICadenceService)).MeasurementChangedEvent += HandleCadenceChangedEvent;
                            }
                            if (dev.HasServiceOfType(typeof(IVirtualPowerService)))
                            {
                                var vpSvc = (IVirtualPowerService)dev.GetService(typeof(IVirtualPowerService));
                                // Registered under SPD and/or CAD rather than the device's own
                                // type; with neither flag set, the device is not listed for
                                // virtual power at all.
                                if(vpSvc.IsSpeedSupported)
                                    CurrentDevices.Add(typeof(IVirtualPowerService), DeviceFactory.SensorDeviceType.SPD, dev);
                                if (vpSvc.IsCadenceSupported)
                                    CurrentDevices.Add(typeof(IVirtualPowerService), DeviceFactory.SensorDeviceType.CAD, dev);
                            }
                            if (dev.HasServiceOfType(typeof(IRunningService)))
                            {
                                CurrentDevices.Add(typeof(IRunningService), dev.DeviceType, dev);
                                dev.GetService(typeof(IRunningService)).MeasurementChangedEvent += HandleRunningChangedEvent;
                            }
                            if (dev.HasServiceOfType(typeof(IKeyPadService)))
                            {
                                CurrentDevices.Add(typeof(IKeyPadService), dev.DeviceType, dev);
                                var kpSvc = (IKeyPadService)dev.GetService(typeof(IKeyPadService));
                                // Keypads report through key map press and release events instead
                                // of MeasurementChangedEvent.
                                kpSvc.KeyMap.OnPadKeyPress += HandleKeyPadKeyPress;
                                kpSvc.KeyMap.OnPadKeyRelease += HandleKeyPadKeyRelease;
                            }
                            if (dev.HasServiceOfType(typeof(IHapticFeedbackService)))
                            {
                                CurrentDevices.Add(typeof(IHapticFeedbackService), dev.DeviceType, dev);
                            }

                            // Disconnect tracking starts only after a successful connection.
                            // Subscribers to DeviceConnectedEvent can already read this device
                            // through the info properties, because registration is complete.
                            dev.OnDisconnected += OnDisconnectedDevice;
                            DeviceConnectedEvent?.Invoke(dev.BasicDeviceInfo);
                            UpdateSportType();
                            Log.Information($"Connected {dev.DeviceType} device {dev.BasicDeviceInfo.Name} {dev.BasicDeviceInfo.WindowsId}:{dev.BasicDeviceInfo.AddressString} {dev.DeviceName}");
                        }
                        else if (dev.BasicDeviceInfo == null)
                        {
                            // The device could not be opened, so there is nothing to disconnect;
                            // its next advertisement counts as new and is tried again.
                            _adListener.RemoveWaiters(adInfo.Address);
                            Log.Error("Unable to open device " + adInfo.Name + ":" + adInfo.FormattedAddress);
                        }
                        else
                        {
                            // The device opened but failed to connect or start, so it is cleaned
                            // up through the normal disconnect path.
                            DisconnectDevice(dev, adInfo.Address);
                            Log.Error("Unable to connect to device " + dev.BasicDeviceInfo.Name + " " + dev.BasicDeviceInfo.WindowsId + ":" + dev.BasicDeviceInfo.AddressString);
                        }
                    }
                    else
                    {
                        // The type has a fixed expected address and this advertisement came from
                        // another device.
                        Log.Information("Device " + adInfo.Name + ":" + adInfo.FormattedAddress + " is not the expected address " + AdvertisedInfo.FormatAddress(_expectedDevices[dev.DeviceType])+ ". Dismissing");
                    }
                }
                else
                {
                    Log.Information($"Device {adInfo.Name} of type {dev.DeviceType} is not in the list of expected devices. Dismissing");
                }
                // Releases the per-type lock after a connection attempt, an address mismatch or an
                // unexpected type, so the next advertisement of this type can be tried.
                _deviceSearchLocked[dev.DeviceType] = false;
            }
        }

        /// <summary>
        /// Addresses no longer tracked are ignored, so a repeated disconnect notification for a
        /// device already removed does nothing.
        /// </summary>
        static void OnDisconnectedDevice(ulong address)
        {
            var dev = CurrentDevices.GetByAddress(address);
            if (dev != null)
                DisconnectDevice(dev, address);
        }

        /// <summary>
        /// A connection that throws counts as failed, so the caller still releases the type's lock.
        /// </summary>
        static async Task<bool> connectNewDevice(BLEBaseDevice dev, ulong address)
        {
            try
            {
                // A null device from the adaptor, or a false result from Connect, returns false
                // without calling Start; Start receives the current search's token.
                var devInfo = await _adaptor.GetDevice(address);
                if (devInfo != null && await dev.Connect(devInfo))
                {
                    await dev.Start(_cancelSearch.Token);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Connecting to {AdvertisedInfo.FormatAddress(address)} failed: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Requires non-null BasicDeviceInfo, which the log line reads. The info is captured before
        /// removal so the event can still report it, and the handler is unsubscribed so a later
        /// callback cannot run this again. SportChangeEvent, when it fires, comes before
        /// DeviceDisconnectedEvent.
        /// </summary>
        static void DisconnectDevice(BLEBaseDevice device, ulong disAddress)
        {

            Log.Information($"Disconnecting {device.DeviceType} device {device.BasicDeviceInfo.Name} {device.BasicDeviceInfo.WindowsId}:{disAddress} {device.DeviceName}");
            var info = device.BasicDeviceInfo;
            device.OnDisconnected -= OnDisconnectedDevice;
            _adListener.RemoveWaiters(disAddress);
            CurrentDevices.Remove(device);
            UpdateSportType();            
            DeviceDisconnectedEvent?.Invoke(info);


        }

        /// <summary>
        /// Fires only on a change: if the only power meter disconnects while the sport is Cycling
        /// and nothing else qualifies, Unknown is announced once, and later recomputations that
        /// still give Unknown raise nothing.
        /// </summary>
        static void UpdateSportType()
        {
            var testSport = SelectSportFromDevices();
            if (testSport != _currentSport)
            {
                _currentSport = testSport;
                SportChangeEvent?.Invoke(_currentSport);
            }
        }
        #endregion
    }

}
