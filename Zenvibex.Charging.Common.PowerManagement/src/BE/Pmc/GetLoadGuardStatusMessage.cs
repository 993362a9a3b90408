/*
 * Requests the load guard's current, active power and reading timestamp, plus flags for whether it
 * is installed and connected.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetLoadGuardStatusRequest : RequestBase
    {
    }

    public class GetLoadGuardStatusResponse : ResponseBase
    {
        public Phase3N Current;
        public Phase3Total ActivePower;
        public DateTime Timestamp;
        public Boolean IsConnected;
        public Boolean IsInstalled;
    }
}
