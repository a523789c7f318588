using System;
using System.Collections.Generic;
using System.Linq;
using Ble.Devices;
using static Ble.Devices.DeviceFactory;

namespace BLEReceiver
{
    /// <summary>
    /// Class CurrentDevices, to keep track of the active devices.
    /// </summary>
    internal static class CurrentDevices
    {
        /// <summary>
        /// The current devices
        /// </summary>
        static private readonly Dictionary<Type, List<DeviceScore>> _currentDevices = new Dictionary<Type, List<DeviceScore>>();

        /// <summary>
        /// Adds the specified device to the currenct devices, with a preference score.
        /// </summary>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="device">The device.</param>
        internal static void Add(Type interfaceType, SensorDeviceType deviceType, BLEBaseDevice device)
        {
            // The preference table must hold an entry for every interface type passed in; if it
            // has none, preferenceList stays null and the Find below throws a
            // NullReferenceException.
            DevicePreference.TryGetValue(interfaceType, out List<SensorDeviceScore> preferenceList);

            // Check if the device is in the preference list
            var s = preferenceList.Find(p => p.SensorDeviceType == deviceType);
            // A sensor type without a score for this interface is silently left out, so it can
            // never be chosen as a source for that service.
            if (s != null)
            {
                // The score is copied from the preference table at the time the device is added;
                // changing the table later does not affect devices already listed.
                var ds = new DeviceScore
                {
                    Device = device,
                    Score = s.Score
                };
                // The same lock guards every read and write of the dictionary, so lists are never
                // changed while another thread enumerates them.
                lock (_currentDevices)
                {
                    if (!_currentDevices.ContainsKey(interfaceType))
                    {
                        _currentDevices.Add(interfaceType, new List<DeviceScore>());
                    }

                    // Adding the same device twice for one interface keeps just the first entry
                    // and its score.
                    if (!_currentDevices[interfaceType].Any(d => d.Device == ds.Device))
                    {
                        _currentDevices[interfaceType].Add(ds);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the specified device from the list.
        /// </summary>
        /// <param name="device">The device.</param>
        internal static void Remove(BLEBaseDevice device)
        {
            // A device may be listed under several interface types, so every list is searched and
            // the device is removed from each.
            lock (_currentDevices)
            {
                foreach (var t in _currentDevices.Keys)
                {
                    // The guard in Add allows at most one entry per device in each list, so
                    // removing the first match is enough.
                    var s = _currentDevices[t].Where(d => d.Device == device).FirstOrDefault();
                    if (s != null)
                    {
                        _currentDevices[t].Remove(s);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a device by address
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>BLEBaseDevice.</returns>
        internal static BLEBaseDevice GetByAddress(ulong address)
        {
            lock (_currentDevices)
            {
                foreach (var t in _currentDevices.Keys)
                {
                    foreach (var s in _currentDevices[t])
                    {
                        // The first match in dictionary order is returned; if one address appears
                        // under several interfaces, each entry refers to the same device.
                        if (s.Device.BluetoothAddress == address)
                        {
                            return s.Device;
                        }
                    }
                }
            }

            // Returns null when no listed device has this address, including when nothing has been
            // added yet.
            return null;
        }

        /// <summary>
        /// Applies the specified action to all devices.
        /// </summary>
        /// <param name="action">The action.</param>
        internal static void ApplyToAll(Action<BLEBaseDevice> action)
        {
            // The set makes sure a device listed under several interfaces gets the action only
            // once.
            var devices = new HashSet<BLEBaseDevice>();
            lock (_currentDevices)
            {
                foreach (var t in _currentDevices.Keys)
                {
                    foreach (var ds in _currentDevices[t])
                    {
                        devices.Add(ds.Device);
                    }
                }
            }

            // The action runs after the lock is released, so it may call Add or Remove without
            // deadlocking or changing a list while it is being enumerated.
            foreach (var device in devices)
            {
                action(device);
            }
        }

        /// <summary>
        /// Gets the preferred devices for service.
        /// </summary>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <returns>System.Collections.Generic.List&lt;DeviceScore&gt;.</returns>
        internal static List<DeviceScore> GetPreferredDevicesForServiceType(Type interfaceType)
        {
            List<DeviceScore> deviceScore = new List<DeviceScore>();

            // The lookup and the query below hold the lock, so an Add or Remove on another thread
            // waits until the list is built.
            lock (_currentDevices)
            {
                if (_currentDevices.ContainsKey(interfaceType))
                {
                    // Leaves out filtered and disconnected devices and puts the highest score first;
                    // for scores 10 and 30 the order is 30 then 10. OrderByDescending is stable, so
                    // equal scores keep the order in which they were added.
                    deviceScore = _currentDevices[interfaceType]
                        .Where(ds => !DeviceFactory.IsDeviceTypeFiltered(interfaceType, ds.Device.DeviceType) && ds.Device.IsConnected)
                        .OrderByDescending(ds => ds.Score)
                        .ToList();
                }
            }

            // Gives an empty list, never null, when the interface has no devices.
            return deviceScore;
        }

        /// <summary>
        /// Gets the preferred device's service.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <returns>DeviceScore.</returns>
        internal static DeviceScore PreferredSourceDeviceAndServiceType(BLEBaseService service, Type interfaceType)
        {
            // Goes through the devices from best to worst score, so the highest-scoring device
            // whose preferred service is this service wins.
            foreach (var device in GetPreferredDevicesForServiceType(interfaceType))
            {
                var p = device.Device.PreferredService(interfaceType);
                if (service.ServiceUuid == p)
                {
                    return device;
                }
            }

            // Null means no connected device prefers this service, so the caller should not use it
            // as the source.
            return null;
        }
    }
}
