/*
 * Defines the link to a power management master: flags for primary and secondary master
 * connection, events for max output and max current requests, full or short status reports, a
 * departure time query, a generic synchronous call, and Start, Stop and SwitchActive control.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using System;

namespace Zenvibex.Charging.Common.PowerManagement
{
    public interface IPowerManagementService
    {
        bool IsPrimaryMasterConnected { get; }
        bool IsSecondaryMasterConnected { get; }

        event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput;
        event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent;

        void ReportStatusToMaster(ConnectorStatusData[] connectorStatuses);
        void ReportStatusToMaster(ConnectorShortStatusData[] connectorShortStatuses);
        void GetDepartureTimePrediction(IdTag idTag);
        /// <summary>
        /// TResponse must derive from ResponseBase and have a parameterless constructor.
        /// </summary>
        TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new();
        void Start();
        void Stop();
        void SwitchActive();
    }
}
