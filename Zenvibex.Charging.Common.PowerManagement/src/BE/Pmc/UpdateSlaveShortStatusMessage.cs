/*
 * Lets a slave report a compact status for each connector: its id, per-phase current, power,
 * consumption and local target. The response carries no fields.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class UpdateSlaveShortStatusRequest : RequestBase
    {
        public ConnectorShortStatusData[] Connectors;
    }

    public class ConnectorShortStatusData
    {
        public Int32 ConnectorId;
        public Phase3 Current;
        public Phase3Total Power;
        public Phase3Total Consumption;
        public Int32 LocalTarget;
    }

    public class UpdateSlaveShortStatusResponse : ResponseBase
    {
    }
}
