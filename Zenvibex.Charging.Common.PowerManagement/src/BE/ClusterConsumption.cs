/*
 * Pairs two three-phase totals, one for the Load Guard and one for the connectors.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.PowerManagement.BE
{
    public class ClusterConsumption
    {
        public Phase3Total LoadGuard;
        public Phase3Total Connectors;
    }
}
