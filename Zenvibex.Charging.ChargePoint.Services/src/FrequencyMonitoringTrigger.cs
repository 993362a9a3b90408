/*
 * Five triggers: low or OK frequency, and expiry of HStart, HStop or random delay.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{
    internal enum FrequencyMonitoringTrigger
    {
        LowFrequency,
        OkFrequency,
        HStartExpired,
        HStopExpired ,
        RandomDelayExpired,
    }
}
