/*
 * Lower-level driver contract: connect and disconnect the device, start a preauthorization, and
 * cancel or capture one from its PaymentDetails. Preauthorization outcomes come through
 * EmvPreauthorizationEvent, not a return value.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    public interface IPaymentTerminalAdapter
    {
        // Call this event subsequently upon approval, decline or fail.
        event EmvPreauthorizationEventHandler EmvPreauthorizationEvent;
        void ConnectTerminal();
        void DisconnectTerminal();
        void Preauthorize(uint preauthorizationId, uint amount, Settings.Currency currency);
        void CancelPreauthorization(PaymentDetails paymentDetails);
        void ExecutePurchase(PaymentDetails paymentDetails);

    }
}
