using System;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Commands that need root rights; the real helper runs them through the setuid inch-priv.
    /// </summary>
    public interface IPrivilegeHelper
    {
        FitUpdateResult FitUpdate(string image);
        void PowerOff(int seconds = 0);
        void Reboot(int seconds = 0);
        void Restart(SystemServiceEnum service);
        void SetLed(string parameters);
        void SetSystemTime(DateTime time);
    }
}
