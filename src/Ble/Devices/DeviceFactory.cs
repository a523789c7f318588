/*
 * Turns BLE advertisements into device descriptions and keeps static preference and filter tables
 * per service interface. GetDeviceForAdvertisement checks the advertised service UUIDs, name and
 * manufacturer data in a fixed order and returns a new BLEBaseDevice with a SensorDeviceType and
 * label for the first rule that matches, or null. DevicePreference scores which device types can
 * provide each interface, _supportedDevices lists the types DeviceTypeSupported accepts, and
 * _deviceFilter holds per-interface type lists that AddDeviceTypeFilter fills and
 * IsDeviceTypeFiltered queries. All tables are static, so every caller in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ble.Devices.Services;
using Ble.Win10;

namespace Ble.Devices
{
    internal static class DeviceFactory
    {
        /// <summary>
        /// Manufacturer-data key looked up by the last matching branch of
        /// GetDeviceForAdvertisement; its value comes from the service class that defines it.
        /// </summary>
        private const ushort ZWIFT_MANUFACTURER_ID = ZwiftBaseService.ZwiftBLEManufacturerId;

        /// <summary>
        /// For each service interface, the device types that can supply it, each with a score.
        /// Scores are meaningful within one interface only: SBIKE has 11 under IFTMSControlService
        /// but 9 under IPowerService. A type missing from a list, such as CPS under
        /// IHeartRateService, has no entry there. The dictionary is public and mutable.
        /// </summary>
        public static Dictionary<Type, List<SensorDeviceScore>> DevicePreference = new Dictionary<Type, List<SensorDeviceScore>>
        {
           {
                typeof(IFTMSControlService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.SBIKE,11),
                    new SensorDeviceScore(SensorDeviceType.FEC,10)
                }
            },
            {
                typeof(IPowerService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.CPS,10),
                    new SensorDeviceScore(SensorDeviceType.SBIKE,9),
                    new SensorDeviceScore(SensorDeviceType.FEC,8),
                    new SensorDeviceScore(SensorDeviceType.SPD,2),
                    new SensorDeviceScore(SensorDeviceType.CAD,1)
                }
            },
            {
                typeof(IRunningService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.FPOD,7),
                    new SensorDeviceScore(SensorDeviceType.FEC,6),
                    new SensorDeviceScore(SensorDeviceType.HR,5),
                }
            },
            {
                typeof(IHeartRateService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.HR,10),
                    new SensorDeviceScore(SensorDeviceType.FEC,9),
                    new SensorDeviceScore(SensorDeviceType.FPOD,5),
                }
            },
            {
                typeof(IBikeSteeringService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.STEER,10),
                    new SensorDeviceScore(SensorDeviceType.CTRLS,9),
                    new SensorDeviceScore(SensorDeviceType.SBIKE,8),
                }
            },
            {
                typeof(IBikeBrakingService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.CTRLS,10),
                    new SensorDeviceScore(SensorDeviceType.SBIKE,9),
                    new SensorDeviceScore(SensorDeviceType.STEER,5)
                }
            },
            {
                typeof(IKeyPadService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.CTRLS,10),
                    new SensorDeviceScore(SensorDeviceType.SBIKE,9)
                }
            },
            {
                typeof(IVirtualPowerService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.SPD, 5),
                    new SensorDeviceScore(SensorDeviceType.CAD,1),
                }
            },
            {
                typeof(IHapticFeedbackService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.FEC,10),
                    new SensorDeviceScore(SensorDeviceType.CTRLS,9)
                }
            },
            {
                typeof(ICadenceService),
                new List<SensorDeviceScore>
                {
                    new SensorDeviceScore(SensorDeviceType.CPS,8),
                    new SensorDeviceScore(SensorDeviceType.FEC,7),
                    new SensorDeviceScore(SensorDeviceType.SBIKE, 6),
                    new SensorDeviceScore(SensorDeviceType.CAD, 4),
                }
            },
        };
        public enum DeviceFunctionType
        {
            Power,
            Resistance,
            Cadence,
            HeartRate,
            Steering,
            Controls,
            RunningSpeed
        }
        /// <summary>
        /// Every member has an explicit value and none is 0, which AddDeviceTypeFilter uses as its
        /// clear-all signal.
        /// </summary>
        public enum SensorDeviceType
        {
            FEC = 0x11,
            CTRLS = 0x10,
            CPS = 0x0B,
            HR = 0x78,
            CAD = 0x7A,
            SPD = 0x7B,
            FPOD = 0x7C,
            STEER = 0x54,
            SBIKE = 0x60
        }

        /// <summary>
        /// Pairs a device type with a score; the byte field limits scores to 0 through 255.
        /// </summary>
        public class SensorDeviceScore
        {
            public SensorDeviceType SensorDeviceType;
            public byte Score;
            public SensorDeviceScore(SensorDeviceType type,byte score)
            {
                SensorDeviceType = type;
                this.Score = score;
            }
        }


        /// <summary>
        /// Starts with an empty list for every interface that DevicePreference lists; an interface
        /// missing here cannot be filtered, since AddDeviceTypeFilter rejects it.
        /// </summary>
        private static Dictionary<Type, List<SensorDeviceType>> _deviceFilter = new Dictionary<Type, List<SensorDeviceType>>()
        {
            {  typeof(IFTMSControlService), new List<SensorDeviceType>()},
            {  typeof(IPowerService), new List<SensorDeviceType>()},
            {  typeof(IRunningService), new List<SensorDeviceType>()},
            {  typeof(IHeartRateService), new List<SensorDeviceType>()},
            {  typeof(IBikeSteeringService), new List<SensorDeviceType>()},
            {  typeof(IBikeBrakingService), new List<SensorDeviceType>()},
            {  typeof(IKeyPadService), new List<SensorDeviceType>()},
            {  typeof(IVirtualPowerService), new List<SensorDeviceType>()},
            {  typeof(IHapticFeedbackService), new List<SensorDeviceType>()},
            {  typeof(ICadenceService), new List<SensorDeviceType>()}
        };

        /// <summary>
        /// SPD appears in DevicePreference but not here, so DeviceTypeSupported returns false for
        /// it.
        /// </summary>
        private static List<SensorDeviceType> _supportedDevices = new List<SensorDeviceType>()
        {   SensorDeviceType.CPS,
            SensorDeviceType.HR,
            SensorDeviceType.STEER,
            SensorDeviceType.SBIKE,
            SensorDeviceType.FEC,
            SensorDeviceType.FPOD,
            SensorDeviceType.CTRLS,
            SensorDeviceType.CAD
        };
        /// <summary>
        /// Holds a device together with a byte score.
        /// </summary>
        internal class DeviceScore
        {
            public BLEBaseDevice Device;
            public byte Score;
        }
        public static bool DeviceTypeSupported(SensorDeviceType deviceType)
        {
           return  _supportedDevices.Contains(deviceType);
        }
        /// <summary>
        /// Returns null when the advertisement lists no service UUIDs, when no rule matches, or
        /// when the ZwiftService_UUID or Zwift16bit_UUID branch matches but the manufacturer key is
        /// absent. Branches are tried in order and the first match wins: FTMS, WahooService_UUID
        /// and CPS together give SBIKE before the generic FTMS branch is reached, and
        /// TacxFECService_UUID with CPS gives FEC before the generic power-meter branch. Name
        /// checks use string.Contains, which is case-sensitive.
        /// </summary>
        public static BLEBaseDevice GetDeviceForAdvertisement(AdvertisedInfo deviceAdvertising)
        {

            if (deviceAdvertising.ServiceUUIDs.Count > 0)
            {
                BLEReceiver.Log.Verbose("Getting Device for advertisment packet in " + deviceAdvertising.Name);
                foreach (var sv in deviceAdvertising.ServiceUUIDs)
                {
                    BLEReceiver.Log.Verbose($"    Service in advertising packet UUID={sv}");
                }
               
                // Matches by name or by all three of FTMS_UUID, WahooService_UUID and CPS_UUID; an
                // advertisement with FTMS alone falls to the next branch.
                if (deviceAdvertising.Name.Contains("KICKR BIKE") || (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.FTMS_UUID) && deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.WahooService_UUID) && deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.CPS_UUID)))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a Kickr Smart Bike");
                    return new BLEBaseDevice(SensorDeviceType.SBIKE,"Wahoo Kickr Smart Bike",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.FTMS_UUID))
                {
                    // Within the FTMS branch a name match selects SBIKE; every other FTMS device
                    // becomes FEC with 1 as the third argument.
                    if (deviceAdvertising.Name.Contains("Schwinn"))
                    {
                        BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a Schwinn Smart Bike");
                        return new BLEBaseDevice(SensorDeviceType.SBIKE,"Schwinn Smart Bike",0);
                    }
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a generic FTMS trainer or treadmill");
                    return new BLEBaseDevice(SensorDeviceType.FEC, "Generic Fitness Machine",1);
                }
                else if(deviceAdvertising.Name.Contains("Tacx Neo") ||(deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.TacxFECService_UUID)&& deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.CPS_UUID)) )
                {
                    // The extra Zwift16bit_UUID changes only the label and the third argument, 1
                    // instead of 0; the type stays FEC.
                    if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.Zwift16bit_UUID))
                    {
                        BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a Tacx Neo Smart Trainer Zwift compatible");
                        return new BLEBaseDevice(SensorDeviceType.FEC, "Tacx Neo Trainer (ZWFT)",1);
                    }
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a Tacx Neo Smart Trainer");
                    return new BLEBaseDevice(SensorDeviceType.FEC, "Tacx Neo Trainer",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.CPS_UUID))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be Generic Power meter");
                    return new BLEBaseDevice(SensorDeviceType.CPS, "Power Meter Sensor",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.CSCS_UUID))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a generic Speed and Cadence Sensor");
                    return new BLEBaseDevice(SensorDeviceType.CAD, "Speed and Cadence Sensor",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.RSCS_UUID))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a generic Running cadence sensor");
                    return new BLEBaseDevice(SensorDeviceType.FPOD, "Running Cadence Sensor",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.SterzoService_UUID))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be Sterzo compatible steering device");
                    return new BLEBaseDevice(SensorDeviceType.STEER, "Sterzo Type Steering",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.HRS_UUID))
                {
                    BLEReceiver.Log.Information("Device " + deviceAdvertising.Name + " appears to be a generic Heart Rate sensor");
                    return new BLEBaseDevice(SensorDeviceType.HR, "Heart Rate Sensor",0);
                }
                else if (deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.ZwiftService_UUID) || deviceAdvertising.ServiceUUIDs.Contains(ServiceFactory.Zwift16bit_UUID))
                {
                    //get manufacturer data
                    if(deviceAdvertising.MfgData.ContainsKey(ZWIFT_MANUFACTURER_ID))
                    {
                        // The first byte of this manufacturer's data is formatted through
                        // ZwiftManufacturerType; a byte with no enum member prints as its number,
                        // giving a label like "Zwift 7". The same byte is passed as the third
                        // constructor argument.
                        string typeStr = "Zwift " + Enum.ToObject(typeof(ZwiftBaseService.ZwiftManufacturerType), deviceAdvertising.MfgData[ZWIFT_MANUFACTURER_ID][0]);
                        BLEReceiver.Log.Information($"Device {deviceAdvertising.Name} appears to be a {typeStr} device (MId={deviceAdvertising.MfgData[ZWIFT_MANUFACTURER_ID][0]})");
                        return new BLEBaseDevice( SensorDeviceType.CTRLS,typeStr, deviceAdvertising.MfgData[ZWIFT_MANUFACTURER_ID][0]);
                    }
                }
                else
                {
                    // Unmatched advertisements are only logged at Debug level, with data sections
                    // and manufacturer data in BitConverter's dashed hex form such as 01-A2-FF,
                    // and null is returned.
                    BLEReceiver.Log.Debug($"Advertisment recevied from {deviceAdvertising.Address} with name {deviceAdvertising.Name}");
                    foreach (var sv in deviceAdvertising.ServiceUUIDs)
                    {
                        BLEReceiver.Log.Debug($"---> service {sv}");
                    }
                    foreach (var sv in deviceAdvertising.DataSections.Keys)
                    {
                        BLEReceiver.Log.Debug($"---> {sv}:{BitConverter.ToString(deviceAdvertising.DataSections[sv])}");
                        // For data section 0x21, the first 16 bytes are also logged as a Guid.
                        if (sv == 0x21)
                        {
                            BLEReceiver.Log.Debug($"    UUID={new Guid(deviceAdvertising.DataSections[0x21].Take(16).ToArray())}");
                        }
                    }
                    foreach (var data in deviceAdvertising.MfgData.Keys)
                    {
                        BLEReceiver.Log.Debug($"     Mfgdata Key {data}: {BitConverter.ToString(deviceAdvertising.MfgData[data])}");
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns false for an interface without a filter list or for a type already listed.
        /// Passing 0, which no SensorDeviceType member uses, empties that interface's list and
        /// returns true; any other type is appended. Example: adding HR twice for IHeartRateService
        /// returns true, then false.
        /// </summary>
        internal static bool AddDeviceTypeFilter(Type interfaceType,SensorDeviceType deviceType)
        {
            //only if valid type and not already in list
            if((_deviceFilter.ContainsKey(interfaceType)) && (!_deviceFilter[interfaceType].Contains(deviceType)))
            {
                
                if(0==deviceType)
                {
                    //no filters
                    _deviceFilter[interfaceType].Clear();
                }
                else
                {
                    _deviceFilter[interfaceType].Add(deviceType);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only when the interface has a list that contains the type; an empty list, the
        /// initial state, gives false for every type.
        /// </summary>
        internal static bool IsDeviceTypeFiltered(Type interfaceType, SensorDeviceType deviceType)
        {
            return _deviceFilter.ContainsKey(interfaceType) && _deviceFilter[interfaceType].Contains(deviceType);
        }
        
    }

}
