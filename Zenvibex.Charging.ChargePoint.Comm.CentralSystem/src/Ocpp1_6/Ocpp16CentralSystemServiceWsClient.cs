/*
 * Adapts the OCPP 1.6 central-system calls to a WebSocket transport. Each call method passes its
 * request, a matching OcppAction and one shared response timeout to the injected
 * IOcppMessageSender, and returns what the sender returns. The class keeps no connection state of
 * its own: starting, stopping and wiring in the charge point service core are all forwarded to
 * that same sender. CallsPrimaryServer is stored and exposed but does not change how calls are
 * sent here.
 */
using System;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Comm.OcppJson;
using Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem.Ocpp1_6
{
    /// <summary>
    /// Sends OCPP 1.6 messages over WebSockets through the injected sender, and also exposes the
    /// WebSocket lifecycle that the SOAP client lacks.
    /// </summary>
    internal class Ocpp16CentralSystemServiceWsClient : IOcpp16CentralSystemService, IWebsocketsClient
    {
        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        public bool CallsPrimaryServer { get; private set; }

        /// <summary>
        /// Passed unchanged to every SendMessageToCentre call; how the wait is enforced and what
        /// happens when it expires is left to the sender.
        /// </summary>
        private readonly TimeSpan _messageResponseTimeout;
        /// <summary>
        /// The only transport, shared by the call methods and the lifecycle methods, so calls and
        /// start or stop act on the same sender and whatever connection it keeps.
        /// </summary>
        private readonly IOcppMessageSender _ocppMessageSender;

        /// <summary>
        /// The same response timeout applies to every message type.
        /// </summary>
        public Ocpp16CentralSystemServiceWsClient(TimeSpan messageResponseTimeout, bool callsPrimaryServer, IOcppMessageSender ocppMessageSender)
        {
            _messageResponseTimeout = messageResponseTimeout;
            _ocppMessageSender = ocppMessageSender;
            // Nothing in this class branches on this flag, so a client for a secondary server
            // still returns the sender's replies, unlike the SOAP client, which skips parsing.
            CallsPrimaryServer = callsPrimaryServer;
        }

        /// <summary>
        /// The lifecycle methods only forward to the sender, which owns the connection.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _ocppMessageSender.InjectChargePointServiceCore(chargePointServiceCore);
        }

        /// <summary>
        /// Start and stop forward without checks, so any rule on calling order or repeated calls
        /// comes from the sender.
        /// </summary>
        public void StartWebsocketsCommunication()
        {
            _ocppMessageSender.StartWebsocketsCommunication();
        }

        public void StopWebsocketsCommunication()
        {
            _ocppMessageSender.StopWebsocketsCommunication();
        }

        #region Calls
        /// <summary>
        /// Each method must pass the OcppAction that matches its request; a mismatch would send the
        /// payload under another action's name.
        /// </summary>
        public AuthorizeResponse Authorize(AuthorizeRequest request)
            => _ocppMessageSender.SendMessageToCentre<AuthorizeResponse>(OcppAction.Authorize, request, _messageResponseTimeout);

        /// <summary>
        /// The generic argument names the response type the sender must produce; the request object
        /// is passed on without change.
        /// </summary>
        public BootNotificationResponse BootNotification(BootNotificationRequest request)
            => _ocppMessageSender.SendMessageToCentre<BootNotificationResponse>(OcppAction.BootNotification, request, _messageResponseTimeout);

        public DataTransferResponse DataTransfer(DataTransferRequest request)
            => _ocppMessageSender.SendMessageToCentre<DataTransferResponse>(OcppAction.DataTransfer, request, _messageResponseTimeout);

        public DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request)
            => _ocppMessageSender.SendMessageToCentre<DiagnosticsStatusNotificationResponse>(OcppAction.DiagnosticsStatusNotification, request, _messageResponseTimeout);

        public FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request)
            => _ocppMessageSender.SendMessageToCentre<FirmwareStatusNotificationResponse>(OcppAction.FirmwareStatusNotification, request, _messageResponseTimeout);

        public HeartbeatResponse Heartbeat(HeartbeatRequest request)
            => _ocppMessageSender.SendMessageToCentre<HeartbeatResponse>(OcppAction.Heartbeat, request, _messageResponseTimeout);

        public MeterValuesResponse MeterValues(MeterValuesRequest request)
            => _ocppMessageSender.SendMessageToCentre<MeterValuesResponse>(OcppAction.MeterValues, request, _messageResponseTimeout);

        public StartTransactionResponse StartTransaction(StartTransactionRequest request)
            => _ocppMessageSender.SendMessageToCentre<StartTransactionResponse>(OcppAction.StartTransaction, request, _messageResponseTimeout);

        public StatusNotificationResponse StatusNotification(StatusNotificationRequest request)
            => _ocppMessageSender.SendMessageToCentre<StatusNotificationResponse>(OcppAction.StatusNotification, request, _messageResponseTimeout);

        /// <summary>
        /// As in every call method, the sender's result is returned directly, with no null check or
        /// mapping in this class.
        /// </summary>
        public StopTransactionResponse StopTransaction(StopTransactionRequest request)
            => _ocppMessageSender.SendMessageToCentre<StopTransactionResponse>(OcppAction.StopTransaction, request, _messageResponseTimeout);
        #endregion
    }

}
