/*
 * Turns connector status changes and other diagnostic events into event rows in the local database
 * and status notifications to the central system. Start runs a background thread that takes events
 * from the diagnostic event queue and sends each one to ReportStatusChangeSync or ReportEventSync
 * by kind. Both paths look up the event type, store an Event through the event repository, then
 * build a StatusNotificationRequest in SendToBackend. That request is sent as a plain status
 * notification or wrapped in a data transfer call. SendToBackend remembers the last status per
 * connector, so events without a status reuse the connector's latest one.
 */
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Comm.Vendor;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// This class processes diagnostic events and reports them.
    /// </summary>
    internal class DiagnosticEventService : IDiagnosticEventService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Last status sent per connector id. It is written whenever SendToBackend gets a status
        /// and read when it gets none.
        /// </summary>
        private readonly Dictionary<int, ChargePointStatus> _lastStatus = new();

        private readonly IEventTypeRepository _eventTypeRepository;
        private readonly IEventRepository _eventRepository;
        private readonly ICommHandler _commHandler;
        private readonly IThreadCreator _threadCreator;
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;
        /// <summary>
        /// Null until Start runs; Stop uses it to wait for the queue thread to end.
        /// </summary>
        private IThreadWrapper? _eventQueueThread;

        public DiagnosticEventService(
            IEventTypeRepository eventTypeRepository,
            IEventRepository eventRepository,
            ICommHandler commHandler,
            IThreadCreator threadCreator,
            IDiagnosticEventQueue diagnosticEventQueue)
        {
            _eventTypeRepository = eventTypeRepository;
            _eventRepository = eventRepository;
            _commHandler = commHandler;
            _threadCreator = threadCreator;
            _diagnosticEventQueue = diagnosticEventQueue;
        }

        public void Start()
        {
            // The thread is named after the loop method and runs DiagnosticEventQueueMain until
            // the queue yields no event.
            _eventQueueThread = _threadCreator.StartBackgroundThread(nameof(DiagnosticEventQueueMain), DiagnosticEventQueueMain);
        }

        public void Stop()
        {
            _log.Info("Service is stopping...");
            // Cancel comes before the join, so the queue thread can leave WaitForEvent. The join
            // waits at most 500 ms, and if Start was never called the null thread skips it.
            _diagnosticEventQueue.Cancel();
            _eventQueueThread?.Join(500);
            _log.Info("Service stopped.");
        }

        /// <summary>
        /// Storing and sending are tried apart, so a database failure still lets the notification
        /// go out and the reverse. A status outside the names in GetEventType throws
        /// ArgumentException there, and the outer catch logs it with nothing stored or sent. Unlike
        /// ReportEventSync, this path always sends whatever the event type's SendToBackend flag
        /// says. Its vendor code is null, so it never takes the data transfer path. Example:
        /// "Faulted" maps to EventTypeEnum.Faulted, its stored OcppErrorCode becomes the error
        /// code, and the status parses to the Faulted status.
        /// </summary>
        public void ReportStatusChangeSync(int connectorProtocolId, string newStatus, string reason, long? internalChargingSessionId = null)
        {
            try
            {
                EventTypeEnum eventType = GetEventType(newStatus);
                EventType eventTypeValue = _eventTypeRepository.GetEventType(eventType);
                try
                {
                    StoreInDb(connectorProtocolId, eventTypeValue, reason, internalChargingSessionId);
                }
                catch (Exception x)
                {
                    _log.Error(x, "Error storing diagnostic message to DB");
                }

                try
                {
                    ChargePointErrorCode ocppErrorCode = GetChargePointErrorCode(eventTypeValue);
                    ChargePointStatus chargePointStatus = GetChargePointStatus(newStatus);
                    SendToBackend(connectorProtocolId, ocppErrorCode, reason, chargePointStatus, null);
                }
                catch (Exception x)
                {
                    _log.Error(x, "Error while sending diagnostic report to central system");
                }
            }
            catch (Exception x)
            {
                _log.Error(x, "Error generating diagnostic message");
            }
        }

        /// <summary>
        /// Reports an event. Vendor ErrorCode is used.
        /// </summary>
        /// <param name="eventTypeEnum"></param>
        /// <param name="details"></param>
        /// <param name="status"></param>
        /// <param name="connectorProtocolId"></param>
        /// <param name="internalChargingSessionId"></param>
        private void ReportEventSync(EventTypeEnum eventTypeEnum, string details, string? status = null, int connectorProtocolId = 0, long? internalChargingSessionId = null)
        {
            EventType? eventType = null;

            // LiveDiagnosticsOn is never looked up or stored, so eventType stays null for it.
            if (eventTypeEnum != EventTypeEnum.LiveDiagnosticsOn)
            {
                try
                {
                    eventType = _eventTypeRepository.GetEventType(eventTypeEnum);
                    StoreInDb(connectorProtocolId, eventType, details, internalChargingSessionId);
                }
                catch (Exception x)
                {
                    _log.Error(x, "Error storing diagnostic message to DB");
                }
            }

            // A null eventType means LiveDiagnosticsOn or a failed type lookup, and such events
            // are still sent. If the lookup worked but the store failed, the type's own
            // SendToBackend flag decides.
            if (eventType is null || eventType.SendToBackend)
            {
                // StageNotificationOn and LiveDiagnosticsOff are never sent to the central system,
                // even when their type allows it.
                if (eventTypeEnum is not EventTypeEnum.StageNotificationOn and not EventTypeEnum.LiveDiagnosticsOff)
                {
                    try
                    {
                        // Without a looked-up type there is no stored OCPP code, so OtherError is
                        // used.
                        ChargePointErrorCode chargePointErrorCode =
                            eventType is null
                            ? ChargePointErrorCode.OtherError
                            : GetChargePointErrorCode(eventType);

                        ChargePointStatus? ChargePointStatus = null;
                        if (status != null)
                        {
                            ChargePointStatus = GetChargePointStatus(status);
                        }

                        // The enum name is always passed as the vendor code, so events from this
                        // path can go out as a data transfer call when that vendor message is
                        // configured.
                        SendToBackend(connectorProtocolId, chargePointErrorCode, details, ChargePointStatus,
                            vendorErrorCode: eventTypeEnum.ToString());
                    }
                    catch (Exception x)
                    {
                        _log.Error(x, "Error while sending diagnostic report to central system");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the background thread until WaitForEvent returns an empty option. Each event's
        /// exceptions are caught and logged, so one bad event never ends the loop.
        /// </summary>
        private void DiagnosticEventQueueMain()
        {
            while (true)
            {
                Option<DiagnosticEvent> eventOption = _diagnosticEventQueue.WaitForEvent();
                if (!eventOption.HasValue)
                {
                    return;
                }

                DiagnosticEvent diagnosticEvent = eventOption.Value;

                try
                {
                    switch (diagnosticEvent.DiagnosticEventType)
                    {
                        case DiagnosticEventType.StatusNotification:
                            // Status and Details are assumed set for status notifications. A null
                            // Status falls to the default case of GetEventType and is logged
                            // inside ReportStatusChangeSync.
                            ReportStatusChangeSync(diagnosticEvent.ConnectorId, diagnosticEvent.Status!, diagnosticEvent.Details!, diagnosticEvent.InternalChargingSessionId);
                            break;
                        case DiagnosticEventType.Event:
                            if (!diagnosticEvent.Type.HasValue)
                            {
                                // An Event entry without a Type is logged with its JSON form and
                                // skipped.
                                _log.Error("Cannot report event with Type=null: {0}", JsonHelper.Serialize(diagnosticEvent));
                            }
                            else
                            {
                                ReportEventSync(diagnosticEvent.Type.Value, diagnosticEvent.Details!, diagnosticEvent.Status,
                                    diagnosticEvent.ConnectorId, diagnosticEvent.InternalChargingSessionId);
                            }

                            break;
                        default:
                            _log.Error("Unsupported DiagnosticEventType: {0} Cannot report event {1}", diagnosticEvent.DiagnosticEventType, JsonHelper.Serialize(diagnosticEvent));
                            break;
                    }
                }
                catch (Exception x)
                {
                    _log.Error(x, "Exception while reporting event {0}", JsonHelper.Serialize(diagnosticEvent));
                }
            }
        }

        /// <summary>
        /// Sends an event to the Central System according to the configured protocol.
        /// </summary>
        /// <param name="connectorId"></param>
        /// <param name="chargePointErrorCode"></param>
        /// <param name="info"></param>
        /// <param name="status"></param>
        /// <param name="vendorErrorCode"></param>
        private void SendToBackend(int connectorId, ChargePointErrorCode chargePointErrorCode, string info, ChargePointStatus? status, string? vendorErrorCode)
        {
            ChargePointSettings chargePointSettings = ChargePointSettingsProvider.Settings;

            // The data transfer form is used only when a vendor code is given and the
            // StageNotification vendor message is configured. Plain status changes always go as a
            // StatusNotificationCall.
            bool isIxsatec = vendorErrorCode != null && chargePointSettings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.StageNotification);

            // Status resolution example: connector 2 reports Charging, which is remembered. A
            // later event for connector 2 without a status is sent as Charging. A connector never
            // given a status is sent as NotAvailable with a warning.
            if (status is not null)
            {
                _lastStatus[connectorId] = (ChargePointStatus)status;
            }
            else if (_lastStatus.TryGetValue(connectorId, out ChargePointStatus lastStatus))
            {
                status = lastStatus;
            }

            if (!status.HasValue)
            {
                status = ChargePointStatus.NotAvailable;
                _log.Warn("Status for connector {0} was null, so we will send it as {1}", connectorId, status);
            }

            // The timestamp is taken when the message is built, not when the event was queued.
            DateTime timestamp = DateTime.UtcNow;
            StatusNotificationRequest statusNotificationRequest = new()
            {
                ConnectorId = connectorId,
                ErrorCode = chargePointErrorCode,
                Info = info,
                Status = status.Value,
                Timestamp = timestamp,
                VendorId = "Zenvibex",
                VendorErrorCode = vendorErrorCode
            };

            ICall call;
            if (isIxsatec)
            {
                // The status notification is converted into a data transfer request by
                // IxsatecInfo.GenerateRequest and sent in that form.
                call = new DataTransferCall
                {
                    Request = IxsatecInfo.GenerateRequest(statusNotificationRequest)
                };
            }
            else
            {
                call = new StatusNotificationCall
                {
                    Request = statusNotificationRequest
                };
            }

            _commHandler.SendAsync(call);
        }

        /// <summary>
        /// Stores a diagnostic event into the local DB.
        /// </summary>
        /// <param name="connectorProtocolId"></param>
        /// <param name="eventType"></param>
        /// <param name="details"></param>
        /// <param name="internalChargingSessionId"></param>
        private void StoreInDb(int connectorProtocolId, EventType eventType, string details, long? internalChargingSessionId = null)
        {
            // The stored timestamp is the UTC time of storing, so queue delay shifts it from when
            // the event happened.
            DateTime timestamp = DateTime.UtcNow;
            Zenvibex.Charging.Common.BE.Event @event = new()
            {
                Timestamp = timestamp,
                ConnectorId = connectorProtocolId,
                ChargingSessionId = internalChargingSessionId,
                EventType = eventType,
                Description = details
            };
            _eventRepository.SaveEvent(@event);
        }

        /// <summary>
        /// Gets the event type from the status.
        /// </summary>
        /// <param name="status"></param>
        /// <returns>The eventtype.</returns>
        private static EventTypeEnum GetEventType(string status)
        {
            // Only these exact, case-sensitive status names map to an event type. Anything else,
            // including "charging" or null, is logged and thrown as ArgumentException.
            EventTypeEnum eventType;
            switch (status)
            {
                case "Available":
                    eventType = EventTypeEnum.Available;
                    break;
                case "Charging":
                    eventType = EventTypeEnum.Charging;
                    break;
                case "Faulted":
                    eventType = EventTypeEnum.Faulted;
                    break;
                case "Finishing":
                    eventType = EventTypeEnum.Finishing;
                    break;
                case "Preparing":
                    eventType = EventTypeEnum.Preparing;
                    break;
                case "Reserved":
                    eventType = EventTypeEnum.Reserved;
                    break;
                case "SuspendedEV":
                    eventType = EventTypeEnum.SuspendedEV;
                    break;
                case "SuspendedEVSE":
                    eventType = EventTypeEnum.SuspendedEVSE;
                    break;
                case "Unavailable":
                    eventType = EventTypeEnum.Unavailable;
                    break;
                default:
                    string msg = "No EventType for status " + status;
                    _log.Error(msg);
                    throw new System.ArgumentException(msg);
            }

            return eventType;
        }

        /// <summary>
        /// Gets the ChargePointStatus from the status.
        /// </summary>
        /// <param name="status"></param>
        /// <returns>The ChargePointStatus.</returns>
        private static ChargePointStatus GetChargePointStatus(string status)
        {
            // NotAvailable is returned when parsing fails. Because ignoreCase is false, "charging"
            // fails, while Enum.Parse also accepts numeric strings such as "1".
            ChargePointStatus chargePointStatus = ChargePointStatus.NotAvailable;
            try
            {
                chargePointStatus = (ChargePointStatus)Enum.Parse(typeof(ChargePointStatus), status, false);
            }
            catch (Exception)
            {
                _log.Error("Failed to parse ChargePointStatus: {0}", status);
            }

            return chargePointStatus;
        }

        /// <summary>
        /// Gets the charge point error code from the event type.
        /// </summary>
        /// <param name="eventType"></param>
        /// <returns>The ChargePointErrorCode.</returns>
        private ChargePointErrorCode GetChargePointErrorCode(EventType eventType)
        {
            // OtherError is returned when the type's stored OcppErrorCode is not an exact enum
            // name or is null.
            ChargePointErrorCode chargePointErrorCode = ChargePointErrorCode.OtherError;
            try
            {
                chargePointErrorCode = (ChargePointErrorCode)Enum.Parse(typeof(ChargePointErrorCode),
                    eventType.OcppErrorCode, false);
            }
            catch (Exception x)
            {
                _log.Error(x, "Failed to parse charge point error code enum {0}", eventType.OcppErrorCode);
            }

            return chargePointErrorCode;
        }
    }
}
