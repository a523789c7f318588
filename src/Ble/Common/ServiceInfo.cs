using System.Collections.Generic;

namespace Ble.Common
{
    /// <summary>
    /// A GATT service with its characteristics, as Adaptor.EnumerateServices lists it.
    /// </summary>
    public class ServiceInfo
    {
        public string Uuid;
        public List<CharacteristicInfo> Characteristics;
    }

    public class CharacteristicInfo
    {
        public string Uuid;
        public List<DescriptorInfo> Descriptors;
    }

    public class DescriptorInfo
    {
        public string Uuid;
    }
}
