using Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem.Ocpp1_6
{
    /// <summary>
    /// The 10 OCPP 1.6 calls the charge point makes to one central system, over SOAP or OCPP-J.
    /// A null response means no reply.
    /// </summary>
    internal interface IOcpp16CentralSystemService
    {
        bool CallsPrimaryServer { get; }

        AuthorizeResponse Authorize(AuthorizeRequest request);
        BootNotificationResponse BootNotification(BootNotificationRequest request);
        DataTransferResponse DataTransfer(DataTransferRequest request);
        DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request);
        FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request);
        HeartbeatResponse Heartbeat(HeartbeatRequest request);
        MeterValuesResponse MeterValues(MeterValuesRequest request);
        StartTransactionResponse StartTransaction(StartTransactionRequest request);
        StatusNotificationResponse StatusNotification(StatusNotificationRequest request);
        StopTransactionResponse StopTransaction(StopTransactionRequest request);
    }
}
