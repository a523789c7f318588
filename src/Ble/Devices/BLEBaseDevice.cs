/*
 * Wraps a Bluetooth LE connection: once the base connection succeeds, Connect reads the device's
 * GATT services uncached, keeps those the service factory supports in a concurrent dictionary
 * keyed by UUID, and configures each one's characteristics. Callers then Start the services and
 * look them up either by UUID or by an interface type, where PreferredService picks among matching
 * services using the factory's preference order. Disconnect disposes and clears the services once
 * per connection, guarded by a flag that Connect resets. The session-status handler only logs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

using BasicDeviceInfo = Ble.Common.BasicDeviceInfo;
using Ble.Devices.Services;
using Ble.Win10;

namespace Ble.Devices
{
    internal class BLEBaseDevice : Ble.Win10.DeviceConnection
    {
        #region DeviceProperties

        public DeviceFactory.SensorDeviceType   DeviceType { get; private set; }

        public string DeviceName { get; private set; }

        public byte DeviceManufacturerType { get; private set; }

        #endregion

        #region StateProperties

        /// <summary>
        /// Keyed by service UUID; TryAdd keeps the first instance stored for a UUID and ignores
        /// later ones.
        /// </summary>
        private ConcurrentDictionary<Guid, BLEBaseService> ServiceList;

        /// <summary>
        /// Set by Disconnect and cleared at the start of Connect, so each connection is torn down
        /// at most once.
        /// </summary>
        bool Disconnecting;

        /// <summary>
        /// Holds the session of the last supported service seen; it is subscribed to only when
        /// every service configured.
        /// </summary>
        GattSession CommonSession;

        #endregion

        #region Constructors

        public BLEBaseDevice(DeviceFactory.SensorDeviceType deviceType, string deviceName, byte deviceManufacturerType = 0)
        {
            DeviceType = deviceType;
            DeviceName = deviceName;
            DeviceManufacturerType = deviceManufacturerType;

            ServiceList = new ConcurrentDictionary<Guid, BLEBaseService>();
        }

        #endregion

        public async override Task<bool> Connect(BasicDeviceInfo deviceInfo)
        {
            bool success = true;
            Disconnecting = false;

            // A failed base connection returns false before any service is read or created.
            if (!await base.Connect(deviceInfo))
            {
                BLEReceiver.Log.Error($"Could not connect to {deviceInfo.Name}");
                return false;
            }

            // Once we are connected, we proceed to service exploration and configuration
            var resGatt = await this._device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            if (resGatt.Status == GattCommunicationStatus.Success)
            {
                IReadOnlyList<GattDeviceService> services = resGatt.Services;
                foreach (var service in services)
                {
                    if(ServiceFactory.IsServiceSupported(service))
                    {
                        // All services in a device should have the same session
                        this.CommonSession = service.Session;

                        // A null instance means the factory produced nothing for this service, so
                        // it is skipped and does not affect the result.
                        BLEBaseService customService = ServiceFactory.CreateServiceInstance(service, this);
                        if (customService != null)
                        {
                            // If the UUID is already present, the new instance is dropped and the
                            // indexer below configures the stored one.
                            this.AddService(service.Uuid, customService);

                            // Every remaining service still gets configured after one fails, while
                            // success stays false once any fails; only the failing one is logged.
                            bool configured = await ServiceList[service.Uuid].ConfigureChars(this);
                            // Non-short-circuit AND: once false, success stays false, while
                            // configuration of the remaining services has already run.
                            success = success & configured;
                            if (!configured)
                            {
                                BLEReceiver.Log.Error($"Service {service.Uuid} in {deviceInfo.Name} could not be configured properly.");
                            }
                        }                                                                          
                    }

                }
                
                if( ServiceList.Count == 0 )
                {
                    BLEReceiver.Log.Error($"Device {deviceInfo.Name} reports {resGatt.Services.Count} available services but none are retrieved.");
                }
                else if (success && this.CommonSession != null)
                {
                    // Monitoring session is critical to assess connection via dynamic transport mode            
                    this.CommonSession.SessionStatusChanged += SessionStatusChanged;
                }

            }
            else
            {
                BLEReceiver.Log.Error($"Device {deviceInfo.Name} returns {resGatt.Status} when getting service list");
            }

            // True only when at least one service was kept and all configured; e.g. two services
            // kept with one failing gives false, and a failed service query leaves the list empty
            // and gives false.
            return ServiceList.Count > 0 & success;
        }

        public void AddService( Guid uuid, BLEBaseService service)
        {
            this.ServiceList.TryAdd(uuid, service);
        }

        public async override Task Disconnect()
        {
            // Every caller may reach this (Close, no-data timers, write failures); only the first
            // disposes the services and closes the link. The services are then forgotten, so a
            // later Connect builds new ones.
            if (Disconnecting)
                return;
            Disconnecting = true;
            foreach (var service in ServiceList.Values)
            {
                service.Dispose();
            }
            ServiceList.Clear();
            await base.Disconnect();
        }

        public BLEBaseService GetService(Guid serviceUuid)
        {
            if (this.ServiceList.ContainsKey(serviceUuid))
            {
                // Returns null for an unknown UUID.
                return this.ServiceList[serviceUuid];
            }

            return null;
        }

        public BLEBaseService GetService(Type interfaceType)
        {
            // With no matching service this looks up Guid.Empty like any other UUID.
            return GetService(PreferredService(interfaceType));
        }

        public virtual async Task Start(System.Threading.CancellationToken cancel)
        {
            foreach(var s in this.ServiceList.Values)
            {                
                // Services start one at a time, each awaited before the next, all sharing the same
                // cancellation token.
                await s.Start(cancel);
            }
        }

        public virtual DeviceFilter BuildDeviceFilter()
        {
            // The base device returns an empty filter; subclasses override this to narrow it.
            return new DeviceFilter();
        }

        public Guid PreferredService(Type interfaceType)
        {
            // A service matches when its runtime type lists interfaceType among its implemented
            // interfaces.
            List<BLEBaseService> compatibleServices = ServiceList.Values.Where(s => s.GetType().GetInterfaces().FirstOrDefault(t => t == interfaceType) != null).ToList();

            if (compatibleServices != null && compatibleServices.Count > 0)
            {
                // A UUID missing from the preference list gets index -1, which as unsigned sorts
                // after every listed one. The lookup throws if the interface has no entry.
                var orderByPreference = compatibleServices.OrderBy(s => (uint)ServiceFactory.ServicePreference[interfaceType].IndexOf(s.ServiceUuid));

                // E.g. preference list [A, B] with compatible services C and B: B has index 1, C
                // has -1, which becomes uint.MaxValue, so B is returned.
                return orderByPreference.FirstOrDefault().ServiceUuid;
            }

            return Guid.Empty;
        }

        public bool HasServiceOfType(Type interfaceType)
        {
            // Unlike PreferredService, a matching service counts here only if it is also ready.
            return ServiceList.Values.Any(s => s.GetType().GetInterfaces().FirstOrDefault(t => t == interfaceType) != null && s.IsReady);
        }

        public static void SessionStatusChanged(GattSession session, GattSessionStatusChangedEventArgs args)
        {
            // Static, so it does not use any device state and only writes a verbose log entry.
            BLEReceiver.Log.Verbose($"Session for device {session.DeviceId.Id} Status changed to {args.Status}");
        }
    }
}
