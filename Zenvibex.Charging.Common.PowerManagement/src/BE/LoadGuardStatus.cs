/*
 * Keeps a snapshot of load guard readings: per-phase current with a smoothed copy, active power,
 * consumed and produced energy, and the time of the last update. IsOnline treats the data as fresh
 * while LastUpdate lies within StaleTimeout of the given time, and ToString(now) reports that
 * state.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class LoadGuardStatus
    {
        public Phase3N Current;
        public SmoothPhase3 SmoothCurrent;
        public Phase3Total ActivePower;
        public DateTime LastUpdate;
        public TimeSpan StaleTimeout;
        public Phase3Total ConsumedEnergy;
        public Phase3Total ProducedEnergy;

        /// <summary>
        /// The bound is inclusive: with StaleTimeout 30 s, an update at 12:00:00 is still online at
        /// 12:00:30.
        /// </summary>
        public bool IsOnline(DateTime now) => LastUpdate >= now - StaleTimeout;

        public LoadGuardStatus Clone() => (LoadGuardStatus)MemberwiseClone();

        public string ToString(DateTime now)
        {
            var online = IsOnline(now) ? "  Online" : "  Offline";

            return $"\n    Current:     {Current} A  Smoothed: {SmoothCurrent} A" +
                $"\n    Power:       {ActivePower} kW" +
                $"\n    Last Update: {LastUpdate}{online}";
        }
    }
}
