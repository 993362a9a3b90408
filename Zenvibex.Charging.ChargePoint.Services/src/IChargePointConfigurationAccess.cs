/*
 * Sets one configuration key from a string value, returning a status, or reads several keys at
 * once.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IChargePointConfigurationAccess
    {
        ConfigurationStatus SetConfiguration(string key, string value);
        GetConfigurationResult GetConfiguration(string[] keys);
    }
}
