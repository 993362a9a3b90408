using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Interface for repository for persistent storage of <see cref="PaymentDetails"/> details.
    /// </summary>
    public interface IPaymentDetailsRepository
    {
        /// <summary>
        /// Adds new payment details to database.
        /// </summary>
        /// <param name="paymentDetails">Payment details to add.</param>
        /// <returns>Created object if successful; null otherwise.</returns>
        PaymentDetails Create(PaymentDetails paymentDetails);

        /// <summary>
        /// Updates existing payment details to database.
        /// </summary>
        /// <param name="paymentDetails">Payment details to update.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool Update(PaymentDetails paymentDetails);

        /// <summary>
        /// Gets the payment information from database with the specified Id.
        /// </summary>
        /// <param name="id">Id of the payment information.</param>
        /// <returns>The payment for the specified Id.</returns>
        PaymentDetails Get(uint id);

        /// <summary>
        /// Gets the payment information from database with the specified transaction reference.
        /// </summary>
        /// <param name="transactionReference">Reference of the transaction.</param>
        /// <returns>The payment for the specified transaction reference.</returns>
        PaymentDetails Get(string transactionReference);

        /// <summary>
        /// Deletes the payment details.
        /// </summary>
        /// <param name="id">Payment details to delete.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool Delete(uint id);

        /// <summary>
        /// Get transactions that were not sent to Gateway.
        /// </summary>
        /// <returns>List of transactions to be re-sent to Gateway.</returns>
        List<PaymentDetails> GetFailedTransactionsForRetry();

        /// <summary>
        /// Updates the central ID transaction.
        /// </summary>
        /// <param name="transactionReference">The transaction reference.</param>
        /// <param name="centerTransactionId">The center transaction identifier.</param>
        bool UpdateCenterTransactionId(string transactionReference, long? centerTransactionId);
    }
}
