/*
 * Records each privilege-helper command as a string in Calls, in call order, so tests can compare
 * exact sequences. FitUpdate also returns the settable Result.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;

namespace Drivers.Tests
{
    /// <summary>
    /// Privilege helper double that records the commands it is given.
    /// </summary>
    internal class RecordingPrivilegeHelper : IPrivilegeHelper
    {
        public readonly List<string> Calls = new();
        public FitUpdateResult Result = FitUpdateResult.Success;
        public Func<string, string> OnFitUpdate = _ => "";

        public FitUpdateResult FitUpdate(string image)
        {
            // TrimEnd drops the trailing space when OnFitUpdate returns "", giving "fitupdate
            // <image>".
            Calls.Add(("fitupdate " + image + " " + OnFitUpdate(image)).TrimEnd());
            return Result;
        }

        public void PowerOff(int seconds = 0) => Calls.Add("poweroff");
        public void Reboot(int seconds = 0) => Calls.Add("reboot");
        public void Restart(SystemServiceEnum service) => Calls.Add("restart " + service);
        public void SetLed(string parameters) => Calls.Add("led " + parameters);
        public void SetSystemTime(DateTime time) => Calls.Add("time");
    }
}
