/*
 * Links the charge point's power-management logic to the master endpoints when power management is
 * enabled in settings. Start builds a new PMCommunicator and subscribes the logic to its
 * master-switch and disconnect events. It registers handlers that turn master requests into this
 * service's events, then connects and starts the logic. Stop undoes this, and SwitchActive does
 * both to pick up changed settings. Outgoing status reports rewrite each connector's readings from
 * EVSE line order to grid phase order before sending.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public class PowerManagementService : IPowerManagementService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IPowerManagementServiceLogic _logic;
        private IPMCommunicator _pmCommunicator;
        /// <summary>
        /// Set only by Start from settings; while false, every public method returns early or
        /// returns an empty response.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// False when disabled, stopped or not connected; the == true comparison turns a null
        /// communicator into false.
        /// </summary>
        public bool IsPrimaryMasterConnected => _enabled && _pmCommunicator?.IsPrimaryMasterConnected == true;
        public bool IsSecondaryMasterConnected => _enabled && _pmCommunicator?.IsSecondaryMasterConnected == true;

        public event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput;
        public event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent;

        public PowerManagementService(IPowerManagementServiceLogic logic)
        {
            _logic = logic;
            // Subscribed once here, so the logic keeps receiving these events across Stop and
            // Start cycles.
            SetConnectorMaxOutput += _logic.OnSetChargeCurrentOutput;
            MeasureMaxCurrent += _logic.OnMeasureMaxCurrent;
        }

        public void Start()
        {
            var settings = ChargePointSettingsProvider.Settings;
            _enabled = settings.PowerManagement.IsEnabled();
            
            if (!_enabled)
            {
                return;
            }

            try
            {
                // A new communicator on each Start; Stop has already stopped and dropped the
                // previous one.
                _pmCommunicator = new PMCommunicator();
                
                _pmCommunicator.SwitchedToPrimaryMaster += _logic.OnMasterSwitched;
                _pmCommunicator.SwitchedToSecondaryMaster += _logic.OnMasterSwitched;
                _pmCommunicator.BothMastersDisconnected += _logic.OnDisconnect;

                // Raises SetConnectorMaxOutput synchronously and replies with an empty response
                // only after subscribers return; an exception from a subscriber leaves the handler
                // and goes to the client.
                _pmCommunicator.Register<SetConnectorMaxOutputRequest, SetConnectorMaxOutputResponse>
                (
                    (request) =>
                    {
                        SetConnectorMaxOutput?.Invoke(this, new SetConnectorMaxOutputEventArgs {Request = request});
                        return new SetConnectorMaxOutputResponse();
                    }
                );
                
                _pmCommunicator.Register<MeasureMaxCurrentRequest, MeasureMaxCurrentResponse>
                    (
                        (request) =>
                        {
                            MeasureMaxCurrent?.Invoke(this, new MeasureMaxCurrentEventArgs {Request = request});
                            return new MeasureMaxCurrentResponse();
                        }
                    );

                // PMCommunicator.Start only logs connect failures, so the logic can start while
                // both masters are still disconnected.
                _pmCommunicator.Start();
                _logic.Start(_pmCommunicator);
            }
            catch (Exception e)
            {
                // A failure during setup is only logged; _pmCommunicator may stay set while the
                // logic has not started.
                _log.Error(e);
            }
        }

        public void Stop()
        {
            if (!_enabled)
            {
                return;
            }

            try
            {
                // The logic is stopped first; the communicator is closed and cleared in finally
                // even if that throws.
                _logic.Stop();
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
            finally
            {
                _pmCommunicator?.Stop();
                _pmCommunicator = null;
            }
        }

        public void ReportStatusToMaster(ConnectorStatusData[] connectorStatuses)
        {
            // The field is read once so that a concurrent Stop, which nulls it, cannot cause a
            // null dereference between the check and the call.
            var communicator = _pmCommunicator;
            if (!_enabled || communicator is null)
            {
                return;
            }
            
            var settings = ChargePointSettingsProvider.Settings;
            // Rewrites the items of the caller's array in place before they are sent.
            Permute(connectorStatuses, settings.Evses);

            // Goes to the primary with fallback to the secondary; the IOException CallSync throws
            // when no master answers reaches the caller.
            communicator.CallSync<UpdateSlaveStatusResponse>(new UpdateSlaveStatusRequest
            {
                Connectors = connectorStatuses
            }, true, true);
        }

        public void ReportStatusToMaster(ConnectorShortStatusData[] connectorShortStatuses)
        {
            var communicator = _pmCommunicator;
            if (!_enabled || communicator is null)
            {
                return;
            }
            
            var settings = ChargePointSettingsProvider.Settings;
            Permute(connectorShortStatuses, settings.Evses);

            communicator.CallSync<UpdateSlaveShortStatusResponse>(new UpdateSlaveShortStatusRequest
            {
                Connectors = connectorShortStatuses
            }, true, true);
        }

        public void GetDepartureTimePrediction(IdTag idTag)
        {
            if (!_enabled)
            {
                return;
            }
            
            // Runs on a thread-pool task and returns at once; if the call throws,
            // OnGetDepartureTimePrediction is not called and the exception stays in the task.
            Task.Run(() =>
            {
                var result = CallMasterSync<GetChargingUserDepartureTimeResponse>(
                    new GetChargingUserDepartureTimeRequest
                    {
                        ArrivalTime = DateTime.UtcNow,
                        IdTag = idTag.ToString()
                    });
                _logic.OnGetDepartureTimePrediction(result);
            });
        }

        public TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new()
        {
            var communicator = _pmCommunicator;
            // When disabled or stopped, returns a new TResponse with default contents instead of
            // throwing.
            if (!_enabled || communicator is null) 
                return new TResponse();

            // Primary only: if the primary fails, CallSync throws its IOException without trying
            // the secondary.
            return communicator.CallSync<TResponse>(request, true, false);
        }

        /// <summary>
        /// Reorders each connector's Current and Power using the grid phase index each EVSE line is
        /// wired to; a connector with no matching EVSE setting is left unchanged.
        /// </summary>
        private static void Permute(System.Collections.Generic.IEnumerable<ConnectorShortStatusData> data,
            EvsesSettings evsesSettings)
        {
            foreach (var item in data)
            {
                var evseSetting = evsesSettings.GetEvseByConnectorId(item.ConnectorId);
                if (evseSetting is null)
                {
                    continue;
                }
                var gridConnection = evseSetting.GridConnection;
                item.Current = item.Current.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(),
                    gridConnection.EvseL2ConnectedToPhase.Index(),
                    gridConnection.EvseL3ConnectedToPhase.Index());

                item.Power = item.Power.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(),
                    gridConnection.EvseL2ConnectedToPhase.Index(),
                    gridConnection.EvseL3ConnectedToPhase.Index());
            }
        }

        /// <summary>
        /// Same mapping as the short-status overload, also applied to Consumption and to the
        /// vehicle's phase in an active session.
        /// </summary>
        private static void Permute(System.Collections.Generic.IEnumerable<ConnectorStatusData> data,
            EvsesSettings evsesSettings)
        {
            foreach (var item in data)
            {
                var evseSetting = evsesSettings.GetEvseByConnectorId(item.ConnectorId);
                if (evseSetting is null)
                {
                    continue;
                }
                var gridConnection = evseSetting.GridConnection;
                item.Current = item.Current.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(),
                    gridConnection.EvseL2ConnectedToPhase.Index(),
                    gridConnection.EvseL3ConnectedToPhase.Index());

                item.Power = item.Power.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(),
                    gridConnection.EvseL2ConnectedToPhase.Index(),
                    gridConnection.EvseL3ConnectedToPhase.Index());
                
                item.Consumption = item.Consumption.Permuted(gridConnection.EvseL1ConnectedToPhase.Index(),
                    gridConnection.EvseL2ConnectedToPhase.Index(),
                    gridConnection.EvseL3ConnectedToPhase.Index());

                // The cast from the wired phase to PhaseUsed goes by numeric value; PhaseUsed
                // values other than LINE1 to LINE3 are left as they are.
                if (item.CurrentSession != null)
                {
                    switch (item.CurrentSession.PhaseUsedByVehicle)
                    {
                        case PhaseUsed.LINE1:
                            item.CurrentSession.PhaseUsedByVehicle = (PhaseUsed)gridConnection.EvseL1ConnectedToPhase;
                            break;
                        case PhaseUsed.LINE2:
                            item.CurrentSession.PhaseUsedByVehicle = (PhaseUsed)gridConnection.EvseL2ConnectedToPhase;
                            break;
                        case PhaseUsed.LINE3:
                            item.CurrentSession.PhaseUsedByVehicle = (PhaseUsed)gridConnection.EvseL3ConnectedToPhase;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Stop then Start rereads settings, so enabling or disabling power management takes
        /// effect; Stop does nothing if power management was disabled at the last Start.
        /// </summary>
        public void SwitchActive()
        {
            Stop();
            Start();
        }
    }
}
