/*
 * Declares reboot control: reboot now with a caller name, after a delay in seconds, or suppress
 * with a reason, plus an optional reboot reason.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public interface IDeviceResetManager
    {
        Option<ChargePointStopReason> RebootReason { get; set; }

        void ClearRebootCount();

        void Reboot(string caller);

        void ScheduleReboot(int seconds);

        void SuppressReboot(string reason);
    }
}
