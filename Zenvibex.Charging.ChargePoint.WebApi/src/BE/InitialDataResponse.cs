/*
 * Bundles startup flags (first configuration, anonymous access, pending restart, new firmware)
 * with the default culture and the device's serial number, model and product type.
 */
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class InitialDataResponse
    {
        public bool firstConfiguration;
        public bool anonymousAccessEnabled;
        public bool restartRequired;
        public bool newFirmwareAvailable;
        public string defaultCulture;
        public string serialNumber;
        public string model;
        public string productType;
    }
}
