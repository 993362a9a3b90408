/*
 * Stands in for a payment terminal that does nothing. Its events drop their subscribers, its
 * start, stop, cancel and purchase methods return at once, and Preauthorize returns null. Callers
 * must therefore handle a null result instead of payment details.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    internal class NullPaymentTerminal : IPaymentTerminal
    {
        /// <summary>
        /// The empty accessors discard every handler, so no alert or settlement event is ever
        /// raised.
        /// </summary>
        public event IPaymentTerminal.AlertEventHandler AlertEvent
        {
            add { }
            remove { }
        }

        public event IPaymentTerminal.SettlementCompleteHandler SettlementComplete
        {
            add { }
            remove { }
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public PaymentDetails Preauthorize(PaymentAmount amount, Currency currency)
        {
            return null;
        }

        public void CancelPreauthorization(uint id)
        {
        }

        public void CancelPreauthorization(string transactionReference, long? centerTransactionId = null)
        {
        }

        public void ExecutePurchase(uint id)
        {
        }

        public void ExecutePurchase(uint id, PaymentAmount amount)
        {
        }

        public void ExecutePurchase(string transactionReference, long centerTransactionId, PaymentAmount amount = null)
        {
        }
    }
}
