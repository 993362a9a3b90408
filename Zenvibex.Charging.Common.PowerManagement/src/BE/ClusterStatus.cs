using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    /// <summary>
    /// Live status of the charger group; its limits depend on whether the load guard is installed
    /// and online.
    /// </summary>
    public class ClusterStatus
    {
        private readonly PowerManagementSettings _settings;

        public ClusterStatus(PowerManagementSettings settings)
        {
            _settings = settings;
        }

        public Phase3 MainFuseMax;
        /// <summary>
        /// The group limit used when no load guard is installed, or while it is online.
        /// </summary>
        public Phase3 Max;        
        /// <summary>
        /// The limit used while an installed load guard is offline.
        /// </summary>
        public Phase3 FailSafeMax;

        public LoadGuardStatus LoadGuard = new LoadGuardStatus();

        public List<ConnectorStatus> Connectors = new List<ConnectorStatus>();

        public ClusterStatus Clone()
        {
            // The shallow copy shares the settings; the load guard and connectors are copied so
            // the clone can change them on its own.
            var clone = (ClusterStatus)MemberwiseClone();
            clone.LoadGuard = LoadGuard.Clone();
            clone.Connectors = Connectors.Select(c => c.Clone()).ToList();
            return clone;
        }

        /// <summary>
        /// The Load Guard measures part of the power supplied to the building.
        /// </summary>
        public Phase3 GetMainFuseMax(DateTime now)
        {
            var isLoadGuardInstalled = _settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled;
            var isOnline             = LoadGuard.IsOnline(now);

            // If the Load Guard is missing.
            if (!(isLoadGuardInstalled && isOnline))
            {
                if (!isLoadGuardInstalled)
                {
                    // Try to be as close to the accuarte maximum as possible.
                    return Max;
                }
                else
                {
                    // The communication is broken, it will turn off the charging since the response from the Load Guard can not be trusted.
                    return FailSafeMax;
                }
            }

            return MainFuseMax;
        }

        /// <summary>
        /// The Load Guard measures part of the power supplied to the building.
        /// </summary>
        public Phase3 GetMainFuseAvailable(DateTime now)
        {
            var isLoadGuardInstalled = _settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled;
            var isOnline             = LoadGuard.IsOnline(now);
            if (!(isLoadGuardInstalled && isOnline))
            {
                if (!isLoadGuardInstalled)
                {
                    // Try to be as close to the accuarte maximum as possible.
                    return Max;
                }
                else
                {
                    // The communication is broken, it will turn off the charging since the response from the Load Guard can not be trusted.
                    return FailSafeMax;
                }
            }

            // The headroom left on the main fuse after the smoothed load guard current; for
            // example a limit of 32 A and 20 A measured leaves 12 A.
            return MainFuseMax - LoadGuard.SmoothCurrent.Value;
        }

        public Phase3 GetClusterMax(DateTime now)
        {
            var isLoadGuardInstalled = _settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled;
            var isOnline = LoadGuard.IsOnline(now);

            // Only an installed load guard that is offline limits the group further.
            if (!isLoadGuardInstalled || isOnline)
            {
                // We are either not using a Load Guard, or it is working properly.
                // The cluster itself is the only thing that limit our output.
                return Max;
            } else {
                // The communication is broken,
                // even if the cluster can go over limits, it has to pay attention until the Load Guard can be trusted.
                return Phase3.Min(FailSafeMax, Max);
            }
        }

        public Phase3 GetClusterSurplus(DateTime now)
        {
            // Calculate the amount off available power based on the cluster and Load Guard
            var mainfuseAvailable = GetMainFuseAvailable(now);
            var clusterMax        = GetClusterMax(now);

            var usedSurplus       = Phase3.Zero;     // The amount of already requested surplus from the connectors.
            var used              = Phase3.Zero;           // The amount of currently used power (by the connectors).
            foreach (var connector in Connectors)
            {
                // Counts current a connector has been asked for but not yet drawing; for example a
                // target of 16 A against 10 A drawn adds 6 A.
                usedSurplus += Phase3.Max(Phase3.Zero, connector.TargetCurrent - connector.Current);
                // Uses the larger of actual and target current, so a connector ramping up is
                // counted at its target.
                used        += Phase3.Max(connector.Current, connector.TargetCurrent);
            }

            // Pending increases are taken from the fuse headroom, which already counts actual
            // draw, while the group limit is set against full use; the tighter result wins and may
            // be negative.
            var surplus = Phase3.Min(mainfuseAvailable - usedSurplus, 
                                     clusterMax - used);

            return surplus;
        }

        public string ToString(DateTime now)
        {
            var smoothMainFuse             = GetMainFuseAvailable(now);
            var clusterSurplus             = GetClusterSurplus(now);
            var clusterMax                 = GetClusterMax(now);
            
            return $"\nAvailable:   {smoothMainFuse} A" +
                   $"\nSurplus:     {clusterSurplus}" +
                   $"\nCluster Max: {clusterMax} A" +
                   $"\nLoad Guard:{LoadGuard.ToString(now)}" +
                   $"\nConnectors:{ string.Join("", Connectors.Select(c => c.ToString()))}";
        }
    }
}
