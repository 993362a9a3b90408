/*
 * Implements IPaymentService with operations that do no payment work. The resend start/stop calls
 * and UserClosedPaymentUi return silently. The other operations log a warning naming themselves,
 * so calls that reach this implementation show up in the log.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class NullPaymentService : IPaymentService
    {
        private static ILogger _log = LoggerFactory.CreateLogger();
        public void StartResendService() { }
        public void StopResendService() { }

        public PaymentConnectorCheckResponse ResolveConnector(PaymentConnectorCheckRequest req)
        {
            _log.Warn("Called ResolveConnector on NullPaymentService");
            // Callers receive null rather than a connector response and must handle that case.
            return null;
        }

        public void Preauthorize(PaymentPreauthorizationRequest request)
        {
            _log.Warn("Called Preauthorize on NullPaymentService");
        }

        public void CancelPreauthorization(IdTag preauthorizationId, bool cameFromGui = false)
        {
            _log.Warn("Called CancelPreauthorization on NullPaymentService");
        }

        public void ChargingStartedLocally(IdTag preauthorizationId)
        {
            _log.Warn("Called ChargingStartedLocally on NullPaymentService");
        }

        public void ChargingStartedOnSatelliteCharger(CreditCardChargingStartedOnSatelliteCharger message)
        {
            _log.Warn("Called ChargingStartedOnSatelliteCharger on NullPaymentService");
        }
        public void BillingDataReceived(CreditCardTransactionBillingData billing)
        {
            _log.Warn("Called BillingDataReceived on NullPaymentService");
        }

        public void UserClosedPaymentUi() { }
    }
}
