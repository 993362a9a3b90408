/*
 * Heartbeat request to the master; the response returns a configuration version number.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class MasterHeartbeatRequest : RequestBase
    {
    }

    public class MasterHeartbeatResponse : ResponseBase
    {
        public Int64 ConfigVersion;
    }
}
