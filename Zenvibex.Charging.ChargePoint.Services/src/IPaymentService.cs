/*
 * Payment contract: starting and stopping resends, resolving a connector for a payment request,
 * preauthorizing, cancelling preauthorizations by IdTag, and notices that charging started locally
 * or on a satellite charger, that billing data arrived, or that the user closed the payment UI.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public interface IPaymentService
    {
        void StartResendService();
        void StopResendService();

        PaymentConnectorCheckResponse ResolveConnector(PaymentConnectorCheckRequest req);
        void Preauthorize(PaymentPreauthorizationRequest request);
        /// <summary>
        /// comingFromGui defaults to false, so other callers can omit it.
        /// </summary>
        void CancelPreauthorization(IdTag preauthorizationId, bool comingFromGui = false);
        void ChargingStartedLocally(IdTag preauthorizationId);
        void ChargingStartedOnSatelliteCharger(CreditCardChargingStartedOnSatelliteCharger message);
        void BillingDataReceived(CreditCardTransactionBillingData billing);
        void UserClosedPaymentUi();
    }
}
