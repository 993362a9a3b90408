/*
 * Reads board identity strings; serial number and model name are writable, product type and
 * hardware version read-only.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IBoardInfo : IDriver
    {
        string GetSerialNumber();

        void SetSerialNumber(string serialNumber);

        string GetModelName();

        void SetModelName(string modelName);

        string GetProductType();

        string GetHardwareVersion();
    }
}
