/*
 * Reads the device's identification strings (manufacturer, model, serial number and hardware,
 * firmware and software revisions) once when the service starts and keeps them in read-only
 * properties. Start awaits the six getter methods one after another, and only then runs the shared
 * base start. Each getter reads one characteristic through Read and turns the returned bytes into
 * a string from offset 0. The properties are set only in Start, so they stay null until it has
 * run. The getters are public and can be called later to read a characteristic again, but they do
 * not update the properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ble.Devices.Services
{

    internal class DIService : BLEBaseService
    {
        private const string MANUFACTURER_NAME_CHAR_UUID = "00002A29-0000-1000-8000-00805F9B34FB";
        private const string MODEL_NUMBER_CHAR_UUID = "00002A24-0000-1000-8000-00805F9B34FB";
        private const string SERIAL_NUMBER_CHAR_UUID = "00002A25-0000-1000-8000-00805F9B34FB";
        private const string HARDWARE_REVISION_CHAR_UUID = "00002A27-0000-1000-8000-00805F9B34FB";
        private const string FW_REVISION_CHAR_UUID = "00002A26-0000-1000-8000-00805F9B34FB";
        private const string SW_REVISION_CHAR_UUID = "00002A28-0000-1000-8000-00805F9B34FB";
        private const string MANUFACTURER_NAME_CHAR_NAME = "Manufacturer Name";
        private const string MODEL_NUMBER_CHAR_NAME = "Model Number";
        private const string SERIAL_NUMBER_CHAR_NAME = "Serial Number";
        private const string HARDWARE_REVISION_CHAR_NAME = "Hardware Revision";
        private const string FW_REVISION_CHAR_NAME = "Firmware Revision";
        private const string SW_REVISION_CHAR_NAME = "Software Revision";

        public override Guid ServiceUuid => ServiceFactory.DIS_UUID;

        public string ManufacturerName { get; private set; }
        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public string HardwareRevision { get; private set; }
        public string FirmwareRevision { get; private set; }
        public string SoftwareRevision { get; private set; }

        /// <summary>
        /// Each characteristic is registered with a null handler, so none of them gets a
        /// notification callback; their values come only from the explicit reads in Start and the
        /// getters.
        /// </summary>
        public DIService()
        {
            // supported for sure
            AddSupportedCharUuid(MANUFACTURER_NAME_CHAR_UUID, null, MANUFACTURER_NAME_CHAR_NAME, true);
            AddSupportedCharUuid(MODEL_NUMBER_CHAR_UUID, null, MODEL_NUMBER_CHAR_NAME, true);
            AddSupportedCharUuid(SERIAL_NUMBER_CHAR_UUID, null, SERIAL_NUMBER_CHAR_NAME, true);
            AddSupportedCharUuid(HARDWARE_REVISION_CHAR_UUID, null, HARDWARE_REVISION_CHAR_NAME, true);
            AddSupportedCharUuid(FW_REVISION_CHAR_UUID, null, FW_REVISION_CHAR_NAME, true);
            AddSupportedCharUuid(SW_REVISION_CHAR_UUID, null, SW_REVISION_CHAR_NAME, true);
        }

        /// <summary>
        /// The awaits run strictly in order, so every property is filled before base.Start runs. If
        /// a read throws, the later reads and base.Start never run.
        /// </summary>
        public override async Task Start(CancellationToken cancel)
        {

            ManufacturerName = await GetManufacturerName();
            ModelNumber = await GetModelNumber();
            SerialNumber = await GetSerialNumber();
            HardwareRevision = await GetHardwareRevision();
            FirmwareRevision = await GetFirmwareRevision();
            SoftwareRevision = await GetSoftwareRevision();

            // Do the common start method
            await base.Start(cancel);
        }

        /// <summary>
        /// The getters share one pattern: read the characteristic, then convert the whole byte
        /// array from offset 0. How empty or null data is turned into a string is left to
        /// ConvertDataToString.
        /// </summary>
        public async Task<string> GetManufacturerName()
        {
            byte[] data = await this.Read(MANUFACTURER_NAME_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }

        public async Task<string> GetModelNumber()
        {
            byte[] data = await this.Read(MODEL_NUMBER_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }

        public async Task<string> GetSerialNumber()
        {
            byte[] data = await this.Read(SERIAL_NUMBER_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }

        public async Task<string> GetHardwareRevision()
        {
            byte[] data = await this.Read(HARDWARE_REVISION_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }

        public async Task<string> GetFirmwareRevision()
        {
            byte[] data = await this.Read(FW_REVISION_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }

        public async Task<string> GetSoftwareRevision()
        {
            byte[] data = await this.Read(SW_REVISION_CHAR_UUID);
            return ConvertDataToString(data, 0);
        }
    }

}
