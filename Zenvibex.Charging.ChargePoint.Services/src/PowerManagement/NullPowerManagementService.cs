/*
 * Implements IPowerManagementService without doing anything. It reports no master as connected,
 * ignores start, stop, reports and predictions, and returns a newly constructed response from
 * CallMasterSync, so callers can use it where no power management is present.
 */
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using System;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    internal class NullPowerManagementService : IPowerManagementService
    {
        public bool IsPrimaryMasterConnected => false;
        public bool IsSecondaryMasterConnected => false;

        /// <summary>
        /// Neither event is ever raised, so subscribers never receive setpoint or measurement
        /// requests.
        /// </summary>
        public event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput;
        public event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent;

        public void Start()
        {
        }

        public void Stop(bool shutdownMaster = true)
        {
        }

        public void ReportStatusToMasterAsync(ConnectorStatusData[] connectorStatuses)
        {
        }

        public void ReportStatusToMasterAsync(ConnectorShortStatusData[] connectorStatuses)
        {
        }

        public void GetDepartureTimePrediction(string idTag)
        {
        }

        public TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new()
        {
            // Returns an empty response of the requested type without sending anything.
            return new TResponse();
        }

        public void CallLocalMasterAsync(RequestBase request)
        {
        }

        public void SwitchActive()
        {
        }
    }
}
