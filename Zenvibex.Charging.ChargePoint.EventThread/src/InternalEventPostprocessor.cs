/*
 * Performs the final handling of internal events on the event thread. For each event in a batch,
 * it answers pending tasks, toggles the power management service, reapplies Wi-Fi settings, beeps,
 * or turns an accepted authorization into a follow-up internal event that is queued for later
 * processing. Each event is handled in its own try block, so one failing event is logged and the
 * rest of the batch still runs.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Wifi;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    /// <summary>
    /// Its dependencies are fixed at construction. The beeper and network driver are taken once
    /// from the driver collection passed in.
    /// </summary>
    internal class InternalEventPostprocessor : IInternalEventSubscriber
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IInternalEventQueueAccess _internalQueue;
        private readonly IPowerManagementService _pmService;
        private readonly IBeeper _beeper;
        private readonly INetwork _network;

        public InternalEventPostprocessor(
            IInternalEventQueueAccess internalQueue,
            IPowerManagementService pmService,
            DriverCollection drivers)
        {
            _internalQueue = internalQueue;
            _pmService = pmService;
            _beeper = drivers.Beeper;
            _network = drivers.Network;
        }

        /// <summary>
        /// Events whose type matches no case are skipped silently. The list is walked in order, so
        /// events enqueued while handling go to the internal queue, not into this batch.
        /// </summary>
        public void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            foreach (InternalEvent e in events)
            {
                try
                {
                    switch (e)
                    {
                        case RemoteStopTransactionTask remoteStopTransactionTask:
                            HandleStopTransactionInternalEvent(remoteStopTransactionTask);
                            break;

                        case ConnectorStatusForPowerMgmtTask connectorStatusForPMTask:
                            HandleConnectorStatusForPowerMgmtTask(connectorStatusForPMTask);
                            break;

                        case SomeAuthorizationAcceptedInternalEvent e2:
                            HandleSomeAuthorizationAcceptedInternalEvent(e2);
                            break;

                        case SwitchPMServiceInternalEvent _:
                            _pmService.SwitchActive();
                            break;

                        case SwitchWifiEnabledInternalEvent _:
                            HandleWifiEnabled();
                            break;

                        case ServiceButtonPressedInternalEvent _:
                            _beeper.Beep(BeepingMode.ServiceButtonPressed);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The failing event is serialized into the log so its contents can be seen,
                    // and the loop continues with the next event.
                    _log.Error(ex, "Could not process event {0}", JsonHelper.Serialize(e));
                }
            }
        }

        /// <summary>
        /// Writes the configured Wi-Fi password first, then asks the network driver to update its
        /// primary interface. The wait is capped at 500 ms: if the update takes longer, this
        /// returns without its result, while a failure already thrown within that time is logged.
        /// </summary>
        private void HandleWifiEnabled()
        {
            var wifiSettings = ChargePointSettingsProvider.Settings.Network.Wifi;
            Wifi.Settings.SetPassword(wifiSettings);
            try
            {
                _network.UpdatePrimary().Wait(500);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to swap network interfaces");
            }
        }

        /// <summary>
        /// Only a task still in Processing is answered, and it is always answered with a Rejected
        /// result and the message "Invalid transaction id". A task already finished is left
        /// untouched.
        /// </summary>
        private static void HandleStopTransactionInternalEvent(RemoteStopTransactionTask remoteStopTransactionTask)
        {
            if (remoteStopTransactionTask.Status == TaskInternalEventStatus.Processing)
            {
                remoteStopTransactionTask.TaskFinished(
                    new RemoteStopTransactionResult(0, RemoteStartStopStatus.Rejected, "Invalid transaction id"));
            }
        }

        /// <summary>
        /// The task is completed with no payload, which lets whoever waits on it continue.
        /// </summary>
        private static void HandleConnectorStatusForPowerMgmtTask(
            ConnectorStatusForPowerMgmtTask connectorStatusForPMTask)
        {
            connectorStatusForPMTask.TaskFinished();
        }

        /// <summary>
        /// Chooses one of three outcomes. If the authorization names an EVSE in use, it beeps
        /// acceptance and queues AuthorizationAcceptedDuringCharging for that EVSE. If an EVSE is
        /// free, it beeps acceptance and queues NewAuthorizationAccepted, and the ! asserts
        /// AuthorizationResult is present in that case. Otherwise it beeps rejection and queues the
        /// during-charging event with a null EVSE id.
        /// </summary>
        private void HandleSomeAuthorizationAcceptedInternalEvent(SomeAuthorizationAcceptedInternalEvent e)
        {
            if (e.UsedOnEvseId != null)
            {
                _beeper.Beep(BeepingMode.AcceptedTransactionWillBeStarted);

                _internalQueue.Enqueue(
                    new AuthorizationAcceptedDuringChargingInternalEvent(e.Data, e.UsedOnEvseId));
            }
            else if (e.HasFreeEvse)
            {
                _beeper.Beep(BeepingMode.AcceptedTransactionWillBeStarted);

                _internalQueue.Enqueue(
                    new NewAuthorizationAcceptedInternalEvent(e.Data, e.AuthorizationResult!));
            }
            else
            {
                _beeper.Beep(BeepingMode.RejectedTransactionBeStarted);

                _internalQueue.Enqueue(
                    new AuthorizationAcceptedDuringChargingInternalEvent(e.Data, e.UsedOnEvseId));
            }
        }
    }
}
