/*
 * Holds one cluster charging session: its id, id tag, start and end times, consumed energy and an
 * optional planned departure.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class ClusterChargingSession
    {
        public long ClusterChargingSessionId;
        public string IdTag;
        public DateTime StartTime;
        public DateTime EndTime;
        public float ConsumedEnergy;
        public DateTime? PlannedDepartureTime;
    }
}
