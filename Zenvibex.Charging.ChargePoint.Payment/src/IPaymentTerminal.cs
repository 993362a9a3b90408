/*
 * Defines the charge point's payment terminal contract: start and stop, preauthorize an amount,
 * then either cancel the hold or execute the purchase, identified by stored payment details id or
 * by transaction reference. AlertEvent reports a terminal exception with its time, and
 * SettlementComplete reports each settlement's outcome with the purchase amount and currency.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using System;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    public interface IPaymentTerminal
    {
        event AlertEventHandler AlertEvent;
        event SettlementCompleteHandler SettlementComplete;

        void Start();
        void Stop();
        PaymentDetails Preauthorize(PaymentAmount amount, Currency currency);
        // These ID are DAL payment details id
        void CancelPreauthorization(uint id);
        /// <summary>
        /// centerTransactionId is optional here but required by the ExecutePurchase overload that
        /// takes a transaction reference.
        /// </summary>
        void CancelPreauthorization(string transactionReference, long? centerTransactionId = null);
        void ExecutePurchase(uint id); // This is used for bank transactions
        void ExecutePurchase(string transactionReference, long centerTransactionId, PaymentAmount amount = null); // This is used for remote transactions
        public delegate void AlertEventHandler(PaymentTerminalException paymentTerminalException, DateTime dateTime);
        public delegate void SettlementCompleteHandler(DateTime timestamp, long? centerTransactionId, string transactionReference, string settlementId,
                bool wasSuccessful, string resultDetails, PaymentAmount purchase, Settings.Currency currency);
    }
}
