/*
 * Binds an OCPP 1.6 charge point adapter to a WebSocket client. The constructor creates one
 * OcppClient for the server URL with the "ocpp1.6" subprotocol. It then registers a handler for
 * each action the central system can initiate, each forwarding to the matching adapter method.
 * Connect and Close pass straight through to the client, and Send issues an outgoing call with a
 * caller-chosen timeout.
 */
using System;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;
using Zenvibex.Charging.ChargePoint.Comm.OcppJson;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    internal class OcppWebSocket : IOcppWebSocket
    {
        /// <summary>
        /// Subprotocol name handed to the underlying client together with the connection settings.
        /// </summary>
        private const string SubProtocol = "ocpp1.6";

        private readonly OcppClient _client;

        private readonly IOcpp16ChargePointServiceAdapter _adapter;

        public OcppWebSocket(string serverUrl, string identity, string authKey, TimeSpan reconnectTimeout,
            TimeSpan keepAliveTimeout, JsonSerializer serializer, IOcpp16ChargePointServiceAdapter adapter)
        {
            // The Uri constructor throws for a null or malformed server URL, so a bad setting
            // fails construction at once; "OcppWS" is the logger prefix and keepAliveTimeout fills
            // the client's keep-alive interval parameter.
            _client = new OcppClient(new Uri(serverUrl), "OcppWS", identity, authKey, SubProtocol, reconnectTimeout,
                keepAliveTimeout, serializer);
            _adapter = adapter;

            // Nineteen actions are registered, each keyed by its OcppAction name. The generic
            // types must match the adapter method's signature; DataTransfer uses the
            // DataTransferRequest2 and DataTransferResponse2 pair. Any action not listed here has
            // no handler.
            _client.Register<CancelReservationRequest, CancelReservationResponse>(OcppAction.CancelReservation, adapter.CancelReservation);
            _client.Register<ChangeAvailabilityRequest, ChangeAvailabilityResponse>(OcppAction.ChangeAvailability, adapter.ChangeAvailability);
            _client.Register<ChangeConfigurationRequest, ChangeConfigurationResponse>(OcppAction.ChangeConfiguration, adapter.ChangeConfiguration);
            _client.Register<ClearCacheRequest, ClearCacheResponse>(OcppAction.ClearCache, adapter.ClearCache);
            _client.Register<ClearChargingProfileRequest, ClearChargingProfileResponse>(OcppAction.ClearChargingProfile, adapter.ClearChargingProfile);
            _client.Register<DataTransferRequest2, DataTransferResponse2>(OcppAction.DataTransfer, adapter.DataTransfer);
            _client.Register<GetCompositeScheduleRequest, GetCompositeScheduleResponse>(OcppAction.GetCompositeSchedule, adapter.GetCompositeSchedule);
            _client.Register<GetConfigurationRequest, GetConfigurationResponse>(OcppAction.GetConfiguration, adapter.GetConfiguration);
            _client.Register<GetDiagnosticsRequest, GetDiagnosticsResponse>(OcppAction.GetDiagnostics, adapter.GetDiagnostics);
            _client.Register<GetLocalListVersionRequest, GetLocalListVersionResponse>(OcppAction.GetLocalListVersion, adapter.GetLocalListVersion);
            _client.Register<RemoteStartTransactionRequest, RemoteStartTransactionResponse>(OcppAction.RemoteStartTransaction, adapter.RemoteStartTransaction);
            _client.Register<RemoteStopTransactionRequest, RemoteStopTransactionResponse>(OcppAction.RemoteStopTransaction, adapter.RemoteStopTransaction);
            _client.Register<ReserveNowRequest, ReserveNowResponse>(OcppAction.ReserveNow, adapter.ReserveNow);
            _client.Register<ResetRequest, ResetResponse>(OcppAction.Reset, adapter.Reset);
            _client.Register<SendLocalListRequest, SendLocalListResponse>(OcppAction.SendLocalList, adapter.SendLocalList);
            _client.Register<SetChargingProfileRequest, SetChargingProfileResponse>(OcppAction.SetChargingProfile, adapter.SetChargingProfile);
            _client.Register<TriggerMessageRequest, TriggerMessageResponse>(OcppAction.TriggerMessage, adapter.TriggerMessage);
            _client.Register<UnlockConnectorRequest, UnlockConnectorResponse>(OcppAction.UnlockConnector, adapter.UnlockConnector);
            _client.Register<UpdateFirmwareRequest, UpdateFirmwareResponse>(OcppAction.UpdateFirmware, adapter.UpdateFirmware);
        }

        public void Connect()
        {
            // Passes null for the client's single connect argument.
            _client.Connect(null);
        }

        public void Close()
        {
            _client.Close();
        }

        /// <summary>
        /// The reference-type constraint on TResponse matches the one on OcppClient.Call.
        /// </summary>
        public Task<TResponse> Send<TResponse>(OcppAction action, object message, TimeSpan timeout) where TResponse : class
        {
            return _client.Call<TResponse>(action, message, timeout);
        }

        /// <summary>
        /// Only the adapter receives the core; the registered delegates are bound to this same
        /// adapter instance, so injecting after registration still reaches every handler.
        /// </summary>
        public void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore)
        {
            _adapter.InjectChargePointServiceCore(chargePointServiceCore);
        }
    }
}
