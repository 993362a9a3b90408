/*
 * Declares the client-side calls to the central system, with one request/response method per
 * message. It also covers wiring in the charge point service core and starting and stopping
 * websockets communication.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface ICentralSystemServiceAdapter
    {
        /// <summary>
        /// The OCPP 1.6 SOAP client below has a property of the same name; when it is false, that
        /// client still posts each request but skips parsing and returns null.
        /// </summary>
        bool CallsPrimaryServer { get; }

        AuthorizeResponse Authorize(AuthorizeRequest request);
        BootNotificationResponse BootNotification(BootNotificationRequest request);
        DataTransferResponse DataTransfer(DataTransferRequest request);
        DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request);
        FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request);
        HeartbeatResponse Heartbeat(HeartbeatRequest request);
        MeterValuesResponse MeterValues(MeterValuesRequest request);
        StatusNotificationResponse StatusNotification(StatusNotificationRequest request);
        TransactionStartedResponse TransactionStarted(TransactionStartedRequest request);
        TransactionStoppedResponse TransactionStopped(TransactionStoppedRequest request);

        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
        void StartWebsocketsCommunication();
        void StopWebsocketsCommunication();
    }
}
