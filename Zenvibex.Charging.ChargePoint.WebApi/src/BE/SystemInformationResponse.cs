/*
 * Lists the charger's model and serial number with version strings for its hardware, operations
 * software, connectors controller hardware, firmware and driver, and operating system.
 */
namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class SystemInformationResponse
    {
        public string model;
        public string serialNumber;
        public string hardwareVersion;
        public string operationsVersion;
        public string connectorsControllerHardwareVersion;
        public string connectorsControllerFirmwareVersion;
        public string connectorsControllerDriverVersion;
        public string osVersion;
    }
}
