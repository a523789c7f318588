// Stand-in for the radio: the simulation side that tests and the example use to put stand-in
// peripherals in range or take them out. The library never sees this namespace.
using System.Collections.Generic;
using System.Linq;

namespace BleStandIn
{
    public static class Radio
    {
        private static readonly List<Peripheral> _inRange = new List<Peripheral>();

        public static void Add(Peripheral peripheral)
        {
            lock (_inRange)
            {
                if (!_inRange.Contains(peripheral))
                    _inRange.Add(peripheral);
            }
        }

        /// <summary>
        /// The peripheral goes out of range, so its link drops.
        /// </summary>
        public static void Remove(Peripheral peripheral)
        {
            lock (_inRange)
            {
                _inRange.Remove(peripheral);
            }
            peripheral.Disconnect();
        }

        public static void Clear()
        {
            foreach (var peripheral in InRange())
                Remove(peripheral);
        }

        internal static Peripheral[] InRange()
        {
            lock (_inRange)
            {
                return _inRange.ToArray();
            }
        }

        internal static Peripheral Find(ulong address)
        {
            return InRange().FirstOrDefault(p => p.Address == address);
        }
    }
}
