/*
 * Runs prepare-for-charging when a session must be authenticated before charging. An accepted
 * authorization moves NoPfc into PfcRunning, and connector statuses then move it through substates
 * until charging starts. As in the plug-and-charge variant, connector status events become
 * collected triggers. Here, though, a cable gain without authentication also starts a one-shot
 * timer, and when it rings an informational diagnostic event is reported. Cancelling
 * authentication stops charging on connectors that are charging or about to, then queues
 * AuthCancelled to return to NoPfc.
 */
using Stateless;

using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;
using System;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// PfC (Prepare for Charging) process state machine
    /// PfC is active only when connector is in status 'Available'.
    /// </summary>
    internal class PrepareForChargingWithAuthentication : PrepareForCharging
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        private readonly ITimerService _timerService;

        public PrepareForChargingWithAuthentication(
            IGuiInformant guiInformant,
            ConnectorLogicCollection connectorLogicCollection,
            IPowerManagementService pmService,
            IInternalEventQueueAccess internalEventQueue,
            IThreadCreator threadCreator,
            IDiagnosticEventQueue diagnosticEventQueue)
            : base(guiInformant, connectorLogicCollection, pmService, internalEventQueue, threadCreator)
        {
            _diagnosticEventQueue = diagnosticEventQueue;
            _timerService = TimerServiceProvider.GetService();
            ConfigureWorkflow();
        }

        private void ConfigureWorkflow()
        {
            // AuthAccepted is the only way out of NoPfc, so cable and status events cannot start a
            // session on their own here.
            Workflow.Configure(PfcState.NoPfc)
                .OnEntry(ResetPfc)
                .Permit(PfcTrigger.AuthAccepted, PfcState.PfcRunning);

            // Unlike the plug-and-charge flow, a paused status counts as charging started, and
            // Available is ignored while running.
            Workflow.Configure(PfcState.PfcRunning)
                .OnEntry(SendStartCharging)
                .Ignore(PfcTrigger.Status_Available)//Let's ignore that we are awaiting charging.
                .Permit(PfcTrigger.AuthCancelled, PfcState.NoPfc)
                .Permit(PfcTrigger.CableInCarLost, PfcState.WaitingForCableInCar)               
                .Permit(PfcTrigger.Status_WaitingForCableInCar, PfcState.WaitingForCableInCar)
                .Permit(PfcTrigger.Status_WaitingForCarToStart, PfcState.WaitingForCarToStart)
                .Permit(PfcTrigger.Status_Charging, PfcState.ChargingStarted)
                .Permit(PfcTrigger.Status_ChargingPaused, PfcState.ChargingStarted);

            Workflow.Configure(PfcState.WaitingForCableInCar)
                .SubstateOf(PfcState.PfcRunning);

            Workflow.Configure(PfcState.WaitingForCarToStart)
                .SubstateOf(PfcState.PfcRunning);

            Workflow.Configure(PfcState.ChargingStarted)
                .SubstateOf(PfcState.PfcRunning)
                .OnEntry(EndPfcDueToChargingStarted)
                .Permit(PfcTrigger.PfcEnded, PfcState.NoPfc);
        }

        #region Internal workflow actions

        protected override void AuthorizationAcceptedActions()
        {
            UnlockLids();
        }

        /// <summary>
        /// Connectors in Charging, ChargingPaused or WaitingForCarToStart get StopCharging, and the
        /// others are left alone. An exception from any connector ends the loop and is logged, and
        /// AuthCancelled is still added afterwards.
        /// </summary>
        protected override void AuthenticationCancelledActions()
        {
            // Stop charging on active connector(s)
            try
            {
                foreach (var conn in Connectors.GetConnectors())
                {
                    var status = conn.LastState.State;
                    if ((status == ConnectorStateEnum.Charging)
                     || (status == ConnectorStateEnum.ChargingPaused)
                     || (status == ConnectorStateEnum.WaitingForCarToStart))
                    {
                        conn.StopCharging();
                    }
                }
            }
            catch(Exception e)
            {
                _log.Error(e, "Could not send StopCharging");
            }

            Triggers.Add(new PfcTriggerCombo(PfcTrigger.AuthCancelled));
        }

        protected override void PfcCableConnectedTimeoutRingActions()
        {
            // The message gives the configured timeout in seconds, the same setting that serves as
            // the timer's due time.
            _diagnosticEventQueue.EnqueueOtherEvent(
                EventTypeEnum.Informational,
                $"No authentication in {ChargePointSettingsProvider.Settings.Authorization.CableConnectedTimeout} seconds");
        }

        #endregion Internal workflow actions

        #region Connector status handling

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
                    // Marks the two cable-gain triggers, which are the only ones that may start
                    // the timer below.
                    bool isCableInSocketGainedOrCableInCarGained = false;
                    switch (pfcTrigger)
                    {
                        case PfcTrigger.CableInSocketGained:
                            ActiveConnector.Id = connectorEvent.ConnectorId;
                            isCableInSocketGainedOrCableInCarGained = true;
                            break;
                        case PfcTrigger.CableInCarGained:
                            ActiveConnector.Id = connectorEvent.ConnectorId;
                            Session.VehicleConnectedTime = connectorEvent.Details.LastChangeTime;
                            isCableInSocketGainedOrCableInCarGained = true;
                            break;
                        default:
                            break;
                    }

                    // The trigger is only collected here; this method does not fire the state
                    // machine.
                    Triggers.Add(new PfcTriggerCombo(pfcTrigger.Value));

                    // Prepare for cable connected timeout - ring if no authentication
                    if (isCableInSocketGainedOrCableInCarGained
                         && Session.Authentication == null)
                    {
                        // No timer is armed once Session.Authentication is set, for example when a
                        // card was accepted before the cable went in. RemoveTimerAfterRing makes
                        // the timer one-shot, and its id is kept in the session.
                        Session.CableConnectedTimerId = _timerService.AddTimer(
                            new TimerSpecification
                            {
                                Type = TimerType.PfcCableConnectedTimer,
                                DueTime = ChargePointSettingsProvider.Settings.Authorization.CableConnectedTimeout,
                                RemoveTimerAfterRing = true
                            });
                    }
                }
            }

            // Update active socket state info
            if (connectorEvent.ConnectorId == ActiveConnector.Id)
            {
                // Because the id may have just been set above, a gain event on a new connector
                // updates its state in the same call.
                ActiveConnector.State = connectorEvent.Details;
            }
        }

        #endregion Connector status handling

    }
}
