/*
 * Plain settable data holders that group charge point state, prepare-for-charging details and a
 * list of EVSE entries. EventThreadStateSnapshotProvider stores the current instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public class EventThreadStateSnapshot
    {
        public ChargePointStateInfo ChargePoint { get; set; }
        public PrepareForChargingInfo PrepareForCharging { get; set; }
        public IList<EvseInfo> Evses { get; set; }

        /// <summary>
        /// Returns the first EVSE with the given id, or null when Evses is null or nothing matches.
        /// </summary>
        public EvseInfo GetEvseInfo(int evseId)
        {
            return Evses?.Where(e => e.EvseId == evseId).FirstOrDefault();
        }
    }

    public class ChargePointStateInfo
    {
        public bool IsRebootInProgress { get; set; }
        public FaultFlags FaultFlags { get; set; }
        public ChargerState ChargerState { get; set; }
    }

    public class PrepareForChargingInfo
    {
        public bool IsRunning { get; set; }
        public bool IsCableInCar { get; set; }
        public ChargingMode ChargingMode { get; set; }
        public DateTime ProposedDepartureTime { get; set; }
        public DateTime? SelectedDepartureTime { get; set; }
        /// <summary>
        /// A selected departure time overrides the proposed one whenever it is set.
        /// </summary>
        public DateTime PlannedDepartureTime => SelectedDepartureTime ?? ProposedDepartureTime;
    }
}
