/*
 * Declares the discovery-step enum and the limits-workflow contract that
 * SimpleChargingLimitsWorkflow implements. In that class, SetInitialLimits, StartLimitDiscovery,
 * CancelLimitDiscovery and ProcessEvents return whether DiscoveredLimits changed during the call,
 * and Initialize must run before discovery reads the meter.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    /// <summary>
    /// SimpleChargingLimitsWorkflow moves only through NotStarted, DiscoveringMaximum and Finished.
    /// </summary>
    internal enum ChargingLimitsDiscoveryStep
    {
        NotStarted,
        DiscoveringMinimum,
        WaitingToDiscoverMaximum,
        DiscoveringMaximum,
        Finished,
    }

    internal interface IChargingLimitsWorkflow
    {
        bool SetInitialLimits();
        bool StartLimitDiscovery();
        bool CancelLimitDiscovery();
        bool ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses);
        bool Initialize(IEnergyMeter energyMeter, IEnergyMeterService energyMeterService);
        void StartMaximumDiscovery(int maxCurrentLimit);
        bool VehicleSuspendedCharging();
        ChargingLimits DiscoveredLimits { get; }
    }
}
