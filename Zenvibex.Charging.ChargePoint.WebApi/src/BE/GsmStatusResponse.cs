/*
 * Reports the GSM modem's state: SIM presence, PIN and registration as text, network name, signal
 * strength, WAN address and uptime.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    class GsmStatusResponse
    {
        public bool simPresent;
        public string pinRequired;
        public string networkRegistration;
        public string networkName;
        public int linkStrength;
        public string wanAddress;
        public TimeSpan uptime;
    }
}
