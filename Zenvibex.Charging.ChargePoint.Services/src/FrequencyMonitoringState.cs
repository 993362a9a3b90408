/*
 * Four states: frequency OK, or an HStart, HStop or random-delay wait running.
 */
namespace Zenvibex.Charging.ChargePoint.Services
{

    internal enum FrequencyMonitoringState
    {
        FrequencyOk,
        HStartRunning,
        HStopRunning,
        RandomDelayRunning,
    }
}
