/*
 * Drives the prepare-for-charging workflow for plug-and-charge, where no user identification is
 * needed. Connector status events are turned into triggers and collected. The Stateless machine
 * configured here moves from NoPfc into substates of PfcRunning. Entering PfcRunning sets the
 * default charging mode and then requests authorization with the configured plug-and-charge tag on
 * a pool thread. ChargingStarted runs EndPfcDueToChargingStarted and permits PfcEnded back to
 * NoPfc.
 */
using Stateless;

using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;

using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// No authentication case.
    /// 
    /// Actions on entry to PfcState.PfcRunning: PlugAndChargeStart
    /// </summary>
    internal class PrepareForChargingNoAuth : PrepareForCharging
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public PrepareForChargingNoAuth(
            IGuiInformant guiInformant,
            ConnectorLogicCollection connectorsController,
            IPowerManagementService pmService,
            IInternalEventQueueAccess internalEventQueue,
            IThreadCreator threadCreator)
            : base(guiInformant, connectorsController, pmService, internalEventQueue, threadCreator)
        {
            ConfigureWorkflow();
        }

        private void ConfigureWorkflow()
        {
            // In NoPfc, cable gains and the Available and paused statuses leave the state
            // unchanged. Only the three listed status triggers leave it, each going straight into
            // a substate of PfcRunning.
            Workflow.Configure(PfcState.NoPfc)
                .OnEntry(ResetPfc)
                .Ignore(PfcTrigger.Status_Available)
                .Ignore(PfcTrigger.Status_ChargingPaused)
                .Ignore(PfcTrigger.CableInSocketGained)
                .Ignore(PfcTrigger.CableInCarGained)
                .Permit(PfcTrigger.Status_WaitingForCableInCar, PfcState.WaitingForCableInCar)
                .Permit(PfcTrigger.Status_WaitingForCarToStart, PfcState.WaitingForCarToStart)
                .Permit(PfcTrigger.Status_Charging, PfcState.ChargingStarted);

            // Entering any substate from NoPfc runs these entry actions once, in the order listed.
            // Moving between substates does not repeat them, so each entry into PfcRunning makes
            // one authorization request. The substates inherit these permits, and here a paused
            // status leads back to WaitingForCarToStart.
            Workflow
                .Configure(PfcState.PfcRunning)
                .OnEntry(OnStartPfc)
                .OnEntry(StartPlugAndChargeSession)
                .Permit(PfcTrigger.CableInSocketLost, PfcState.NoPfc)
                .Permit(PfcTrigger.Status_Available, PfcState.NoPfc)
                .Permit(PfcTrigger.CableInCarLost, PfcState.WaitingForCableInCar)                
                .Permit(PfcTrigger.Status_WaitingForCableInCar, PfcState.WaitingForCableInCar)
                .Permit(PfcTrigger.Status_WaitingForCarToStart, PfcState.WaitingForCarToStart)
                .Permit(PfcTrigger.Status_Charging, PfcState.ChargingStarted)
                .Permit(PfcTrigger.Status_ChargingPaused, PfcState.WaitingForCarToStart);
            
            Workflow.Configure(PfcState.WaitingForCableInCar)
                .SubstateOf(PfcState.PfcRunning);

            Workflow.Configure(PfcState.WaitingForCarToStart)
                .SubstateOf(PfcState.PfcRunning);

            // Besides the cable-loss and Available permits inherited from PfcRunning, PfcEnded is
            // the route from here back to NoPfc.
            Workflow.Configure(PfcState.ChargingStarted)
                .SubstateOf(PfcState.PfcRunning)
                .OnEntry(EndPfcDueToChargingStarted)
                .Permit(PfcTrigger.PfcEnded, PfcState.NoPfc);
        }

        #region Evse status handling

        /// <summary>
        /// Events from connectors that cannot charge are dropped whole, including the active-state
        /// update at the end.
        /// </summary>
        protected override void HandleConnectorStatusChanged(ConnectorInternalEvent connectorEvent)
        {
            // NOTE: Could be remaining event from automatic charging on another outlet, ignoring
            if (!PfcToEvse.CanChargeOnConnector(connectorEvent.ConnectorId))
            {
                _log.Debug("Ignored ConnectorStatusChanged on connector {0} because CanChargeOnConnector=false", connectorEvent.ConnectorId);
                return;
            }

            foreach (ConnectorEventType evt in connectorEvent.SubEvents)
            {
                PfcTrigger? pfcTrigger = GetPfcTrigger(evt, connectorEvent.Details);

                if (pfcTrigger.HasValue)
                {
                    switch (pfcTrigger)
                    {
                        case PfcTrigger.CableInSocketGained:
                            // Either cable gain makes this connector the active one, and the
                            // car-side gain also records when the vehicle was connected.
                            ActiveConnector.Id = connectorEvent.ConnectorId;
                            break;
                        case PfcTrigger.CableInCarGained:
                            ActiveConnector.Id = connectorEvent.ConnectorId;
                            Session.VehicleConnectedTime = connectorEvent.Details.LastChangeTime;
                            break;
                        default:break;
                    }

                    // Triggers are only collected here; this method does not fire the state
                    // machine.
                    Triggers.Add(new PfcTriggerCombo(pfcTrigger.Value));
                }
            }

            // Update active socket state info
            if (connectorEvent.ConnectorId == ActiveConnector.Id)
            {
                // Because the id may have just been set above, a gain event on a new connector
                // updates its state in the same call. Events on other connectors leave the stored
                // state alone.
                ActiveConnector.State = connectorEvent.Details;
            }
        }

        #endregion Evse status handling

        #region Internal workflow actions

        private void StartPlugAndChargeSession()
        {
            // ActiveConnector.Id is read when the pool work item runs, not when it is queued.
            ThreadCreator.QueueOnThreadPool("Authorization", () =>
                {
                    var settings = ChargePointSettingsProvider.Settings;
                    var authData = new AuthorizationEventData(
                        new IdTag(settings.Authorization.PlugAndChargeIDTag),
                        UserIdentificationType.PlugAndCharge,
                        ActiveConnector.Id);

                    AuthorizationServiceFactory.GetService().Authorize(authData);
                }
            );
        }

        private void OnStartPfc()
        {
            // Runs before StartPlugAndChargeSession because it is registered first on PfcRunning.
            Session.ChargingMode = ChargePointSettingsProvider.Settings.Session.DefaultChargingMode;
        }

        #endregion Internal workflow actions

    }
}
