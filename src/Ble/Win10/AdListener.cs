/*
 * Collects Bluetooth LE advertisements from a Windows watcher, drops those that fail the optional
 * filter, stores the latest one per address and signals waiting callers. Callbacks are kept per
 * address in _waiters, and the entry under key 0 is the enumeration listener. The watcher's event
 * handler and the public methods share ReceivedInfo and _waiters under one lock. Enumerate starts
 * the watcher when needed; WaitForAd only registers a callback, so it gets a result only once
 * Start has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using BLEReceiver;

namespace Ble.Win10
{
    public class AdListener : IDisposable
    {
        /// <summary>
        /// Latest advertisement per Bluetooth address; an entry stays until RemoveWaiters removes
        /// it.
        /// </summary>
        public Dictionary<ulong, AdvertisedInfo> ReceivedInfo = new Dictionary<ulong, AdvertisedInfo>();
        /// <summary>
        /// The watcher thread and the callers' threads both change ReceivedInfo and the waiters,
        /// so every access holds the lock on this dictionary.
        /// </summary>
        protected Dictionary<ulong, List<Action<ulong>>> _waiters = new Dictionary<ulong, List<Action<ulong>>>();

        public DeviceFilter DeviceFilter;
        protected BluetoothLEAdvertisementWatcher _adWatcher;

        public void Start()
        {
            _adWatcher = new BluetoothLEAdvertisementWatcher();
            // Active scanning also requests scan responses, which can carry data such as the local
            // name.
            _adWatcher.ScanningMode = BluetoothLEScanningMode.Active;
            _adWatcher.AllowExtendedAdvertisements = true;
            _adWatcher.Received += _adWatcher_Received;
            _adWatcher.Start();

        }

        // Wait for advertisement from specified address
        public async Task<AdvertisedInfo> WaitForAd(ulong bluetoothAddr, int timeoutMs, CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<AdvertisedInfo>();
            // Either caller cancellation or the timeout cancels the task, and awaiting it then
            // throws TaskCanceledException; the registrations and the timeout source are released
            // either way.
            using var registration = cancel.Register(() => tcs.TrySetCanceled());

            using var cts = new CancellationTokenSource(timeoutMs);
            // With timeoutMs 5000, the task is cancelled after five seconds unless a result or
            // caller cancellation came first; the TrySet calls make the first outcome win and
            // later ones do nothing.
            cts.Token.Register(() => tcs.TrySetCanceled());

            lock (_waiters)
            {
                if (!_waiters.ContainsKey(bluetoothAddr) || _waiters[bluetoothAddr] == null)
                {
                    _waiters[bluetoothAddr] = new List<Action<ulong>>();
                }
                _waiters[bluetoothAddr].Add(addr =>
                {
                    // Runs inside the handler's lock, so this read of ReceivedInfo is consistent,
                    // and the address was just stored there.
                    tcs.TrySetResult(ReceivedInfo[addr]);
                });
            }

            return await tcs.Task;
        }

        // Enumerate all ads received within period of time
        public async Task<AdvertisedInfo[]> Enumerate(int timeoutMs, CancellationToken cancel, Action<AdvertisedInfo> onFound)
        {
            if (_adWatcher == null)
            {
                Start();
            }
            if (_adWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
            {
                throw new Exception("Could not start Bluetooth");
            }
            lock (_waiters)
            {
                // Assigning rather than adding replaces any listener from an earlier Enumerate
                // call, so only the latest onFound is called.
                _waiters[0] = new List<Action<ulong>> {
                    addr => { 
                        var data = ReceivedInfo[addr];
                        if (data.ServiceUUIDs.Count > 0)                    
                            onFound?.Invoke(data); 
                    }
                };
            }

            // Await the timeout
            try
            {
                // Cancellation only ends the wait early; results gathered so far are still
                // returned and no exception escapes.
                await Task.Delay(timeoutMs, cancel);
            }
            catch (TaskCanceledException) { }

            lock (_waiters)
            {
                // Holds every address stored since Start or the last RemoveWaiters, including ones
                // received before this call.
                return ReceivedInfo.Values.ToArray();
            }
        }

        private void _adWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // An advertisement without service UUIDs is never stored, which also makes the First()
            // call in the log line below safe.
            if (args.Advertisement.ServiceUuids.Count == 0)
            {
                // We're not interested in that one
                return;
            }

            if (DeviceFilter != null)
            {
                // A non-empty ByAddress map acts as an allowlist: the address must be present and
                // mapped to true.
                if (DeviceFilter.ByAddress.Any())
                {
                    if (DeviceFilter.ByAddress.TryGetValue(args.BluetoothAddress, out bool allowed))
                    {
                        if (!allowed)
                        {
                            return;
                        }
                    }
                    else
                    {
                        return; // Not in whitelist
                    }
                }
                if (DeviceFilter.ByName != null)
                {
                    // Substring match on the local name using ordinal, case-sensitive comparison.
                    if (!args.Advertisement.LocalName.Contains(DeviceFilter.ByName))
                    {
                        return;
                    }
                }
                if (DeviceFilter.ByServiceUUID.Any())
                {
                    // Passes when at least one filter UUID appears in the advertisement.
                    if (!DeviceFilter.ByServiceUUID.Any(d => args.Advertisement.ServiceUuids.Contains(d)))
                    {
                        return;
                    }
                }
            }

            // Each data section's bytes are copied into a new array, keyed by section type; a
            // repeated type makes ToDictionary throw.
            var dataSections = args.Advertisement.DataSections.ToDictionary(i => i.DataType, i =>
            {
                var reader = DataReader.FromBuffer(i.Data);

                var data = new byte[i.Data.Length];
                reader.ReadBytes(data);
                return data;
            });

            var mfgData = args.Advertisement.ManufacturerData.ToDictionary(i => i.CompanyId, i =>
            {
                var reader = DataReader.FromBuffer(i.Data);

                var data = new byte[i.Data.Length];
                reader.ReadBytes(data);
                return data;
            });

            var info = new AdvertisedInfo
            {
                Address = args.BluetoothAddress,
                Name = args.Advertisement.LocalName,
                ServiceUUIDs = args.Advertisement.ServiceUuids,
                MfgData = mfgData,
                DataSections = dataSections
            };

            lock (_waiters)
            {
                // Taken before the overwrite, so the enumeration listener hears about an address
                // only once, while later advertisements just refresh the stored info.
                bool wasFirstTime = !ReceivedInfo.ContainsKey(args.BluetoothAddress);

                ReceivedInfo[args.BluetoothAddress] = info;
                if (_waiters.ContainsKey(args.BluetoothAddress) && _waiters[args.BluetoothAddress] != null)
                {
                    // Message any waiters that we got an advertisement from that device
                    foreach (var waiter in _waiters[args.BluetoothAddress])
                    {
                        waiter(args.BluetoothAddress);
                    }
                }
                if (wasFirstTime && _waiters.ContainsKey(0))
                {
                    foreach (var waiter in _waiters[0])
                    {
                        Log.Verbose($"NEW Adv {info.FormattedAddress} {info.Name} {info.ServiceUUIDs.First()}");
                        waiter(args.BluetoothAddress);
                    }
                }
                // Per-address waiters fire at most once; WaitForAd later replaces the null with a
                // new list.
                _waiters[args.BluetoothAddress] = null;
            }
        }

        public void RemoveWaiters(ulong address)
        {
            lock (_waiters)
            {
                _waiters.Remove(address);
                // Removing the stored info makes the next advertisement from this address count as
                // new for enumeration.
                ReceivedInfo.Remove(address);
            }
        }

        public void Dispose()
        {
            lock (_waiters)
            {
                _waiters.Clear();
            }
            // Stored advertisements remain in ReceivedInfo after the watcher stops.
            _adWatcher.Stop();
        }
    }
}
