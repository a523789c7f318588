/*
 * Maps GATT service UUIDs to handler classes and ranks, for each service interface, which of a
 * device's services should supply it. AddSupportedServiceUuidToFilter fills a scan filter with
 * advertised UUIDs. For each discovered GattDeviceService, IsServiceSupported then decides whether
 * it is handled at all, and CreateServiceInstance decides which class handles it. The scanned set
 * and the handled set differ: the device information and battery services have handlers but are
 * not scanned for.
 */
using System;
using System.Collections.Generic;
using Ble.Win10;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Knows the supported GATT services: their UUIDs, the class that handles each one, and which
    /// service of a device is preferred for each service interface.
    /// </summary>
    internal static class ServiceFactory
    {
        /// <summary>
        /// The standard services are 16-bit assigned numbers on the Bluetooth base UUID; 0x180D,
        /// for example, is the heart-rate service.
        /// </summary>
        public static readonly Guid HRS_UUID = new Guid("0000180d-0000-1000-8000-00805f9b34fb");
        public static readonly Guid CPS_UUID = new Guid("00001818-0000-1000-8000-00805f9b34fb");
        public static readonly Guid CSCS_UUID = new Guid("00001816-0000-1000-8000-00805f9b34fb");
        public static readonly Guid RSCS_UUID = new Guid("00001814-0000-1000-8000-00805f9b34fb");
        public static readonly Guid FTMS_UUID = new Guid("00001826-0000-1000-8000-00805f9b34fb");
        public static readonly Guid DIS_UUID = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        public static readonly Guid BAS_UUID = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Zwift appears under two UUIDs: a full 128-bit one and the 16-bit 0xFC82 on the base
        /// UUID. The two are handled by different hub classes.
        /// </summary>
        public static readonly Guid ZwiftService_UUID = new Guid("00000001-19ca-4651-86e5-fa29dcdd09d1");
        public static readonly Guid Zwift16bit_UUID = new Guid("0000fc82-0000-1000-8000-00805f9b34fb");
        public static readonly Guid WahooService_UUID = new Guid("a026ee0b-0a7d-4ab3-97fa-f1500f9feb8b");
        public static readonly Guid TacxFECService_UUID = new Guid("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid SterzoService_UUID = new Guid("347b0001-7635-408b-8918-8ff3949ce592");

        /// <summary>
        /// For each interface, the service UUIDs of one device from most to least preferred.
        /// </summary>
        public static Dictionary<Type, List<Guid>> ServicePreference = new Dictionary<Type, List<Guid>>
        {
            { typeof(IPowerService), new List<Guid> { CPS_UUID, ZwiftService_UUID, Zwift16bit_UUID, FTMS_UUID, CSCS_UUID } },
            { typeof(ICadenceService), new List<Guid> { CPS_UUID, ZwiftService_UUID, Zwift16bit_UUID, FTMS_UUID, CSCS_UUID } },
            { typeof(IHeartRateService), new List<Guid> { HRS_UUID, ZwiftService_UUID, Zwift16bit_UUID, FTMS_UUID } },
            { typeof(IFTMSControlService), new List<Guid> { ZwiftService_UUID, Zwift16bit_UUID, FTMS_UUID } },
            { typeof(IRunningService), new List<Guid> { RSCS_UUID, FTMS_UUID } },
            { typeof(IBikeSteeringService), new List<Guid> { Zwift16bit_UUID } },
            { typeof(IBikeBrakingService), new List<Guid> { Zwift16bit_UUID } },
            { typeof(IHapticFeedbackService), new List<Guid> { Zwift16bit_UUID } },
            { typeof(IKeyPadService), new List<Guid> { ZwiftService_UUID, Zwift16bit_UUID } },
            { typeof(IVirtualPowerService), new List<Guid> { CSCS_UUID } },
        };

        /// <summary>
        /// Factories keyed by service UUID, so each call builds a fresh handler and no two devices
        /// share one. For both Zwift UUIDs these are the fallbacks used when the device model is
        /// neither Click nor Ride.
        /// </summary>
        private static readonly Dictionary<Guid, Func<BLEBaseService>> ServiceClasses = new Dictionary<Guid, Func<BLEBaseService>>
        {
            { HRS_UUID, () => new HRService() },
            { CPS_UUID, () => new CPService() },
            { CSCS_UUID, () => new CSCService() },
            { RSCS_UUID, () => new RSCService() },
            { FTMS_UUID, () => new FTMService() },
            { DIS_UUID, () => new DIService() },
            { BAS_UUID, () => new BAService() },
            { ZwiftService_UUID, () => new ZwiftHubService() },
            { Zwift16bit_UUID, () => new ZwiftHubService16bit() },
        };

        /// <summary>
        /// Adds the advertised services that DeviceFactory classifies devices by.
        /// </summary>
        public static void AddSupportedServiceUuidToFilter(DeviceFilter filter)
        {
            // The Wahoo, Tacx FE-C and Sterzo UUIDs appear only here and have no entry in
            // ServiceClasses. Devices advertising them are found by the scan, but services with
            // those UUIDs get no handler.
            foreach (var uuid in new[] { FTMS_UUID, WahooService_UUID, CPS_UUID, TacxFECService_UUID, CSCS_UUID, RSCS_UUID, SterzoService_UUID, HRS_UUID, ZwiftService_UUID, Zwift16bit_UUID })
            {
                filter.ByServiceUUID.Add(uuid);
            }
        }

        /// <summary>
        /// Support is an exact match on the service UUID against the ServiceClasses keys.
        /// </summary>
        public static bool IsServiceSupported(GattDeviceService service)
        {
            return ServiceClasses.ContainsKey(service.Uuid);
        }

        /// <summary>
        /// A Zwift service is handled by the class of the device's model: Click, Ride, or else the
        /// hub. Returns null for an unsupported service.
        /// </summary>
        public static BLEBaseService CreateServiceInstance(GattDeviceService service, BLEBaseDevice device)
        {
            // An unsupported service gets null before any model checks run.
            if (!IsServiceSupported(service))
                return null;

            BLEBaseService instance;
            // The manufacturer type is cast for every device, but the model only matters when the
            // service is one of the two Zwift UUIDs.
            var model = (ZwiftBaseService.ZwiftManufacturerType)device.DeviceManufacturerType;
            bool zwift = service.Uuid == ZwiftService_UUID || service.Uuid == Zwift16bit_UUID;
            // Example: a Zwift16bit service on a Click gets ZwiftClickService, while the
            // heart-rate service on the same Click gets HRService, because zwift is false for it.
            if (zwift && model == ZwiftBaseService.ZwiftManufacturerType.Click)
                instance = new ZwiftClickService();
            else if (zwift && (model == ZwiftBaseService.ZwiftManufacturerType.RideRight || model == ZwiftBaseService.ZwiftManufacturerType.RideLeft))
                instance = new BLEReceiver.Ble.Devices.Services.ZwiftRideService();
            else
                instance = ServiceClasses[service.Uuid]();

            // Every branch, including the Click and Ride classes, gets its GattDeviceService
            // assigned here.
            instance.GattDeviceService = service;
            return instance;
        }
    }
}
