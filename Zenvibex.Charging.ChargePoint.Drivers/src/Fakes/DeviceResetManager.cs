/*
 * Stands in for reboot handling: Reboot, ScheduleReboot, SuppressReboot and ClearRebootCount do
 * nothing, and RebootReason is a plain stored property that starts at its default Option value.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    internal class DeviceResetManager : IDeviceResetManager
    {
        public void Reboot(string caller)
        {
        }

        public void ScheduleReboot(int seconds)
        {
        }

        public void SuppressReboot(string reason)
        {
        }

        public Option<ChargePointStopReason> RebootReason { get; set; }

        public void ClearRebootCount()
        {
        }
    }
}
