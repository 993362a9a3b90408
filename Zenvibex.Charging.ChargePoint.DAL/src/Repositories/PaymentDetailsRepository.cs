/*
 * Stores payment terminal transactions in the SQLite paymentDetails table. Values flattens a
 * PaymentDetails into the 23 column values shared by the INSERT and the UPDATE, and
 * ReadPaymentDetails rebuilds one from a row of SelectColumns, so the column lists and both
 * methods must keep one order. Writes end with a SELECT of last_insert_rowid() or changes() in the
 * same command, so a single ExecuteScalar returns the new id or the number of rows touched. Every
 * public repository method reports a database exception through ReportDatabaseError and then
 * rethrows it, so callers still see the failure.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public static class PaymentDetailsRepositoryFactory
    {
        public static IPaymentDetailsRepository Create()
        {
            // The repository gets the shared database settings and the diagnostic event queue that
            // receives its error reports.
            var errorReporter = DiagnosticEventQueueProvider.GetQueue();
            return new PaymentDetailsRepository(DatabaseSettingsProvider.GetSettings(), errorReporter);
        }
    }

    /// <summary>
    /// Payment terminal transactions in the paymentDetails table; Id is the row id and the raw
    /// terminal data is kept as Base64 text.
    /// </summary>
    internal class PaymentDetailsRepository : RepositoryBase, IPaymentDetailsRepository
    {
        /// <summary>
        /// ReadPaymentDetails reads these columns by position, not by name, so adding or moving a
        /// column here shifts every later value unless the reader changes with it.
        /// </summary>
        private const string SelectColumns = @"SELECT
    paymentDetailsId,
    preauthorizationId,
    rawData,
    transactionTypeId,
    transactionExecutedDateTime,
    preauthorizationAmountWithoutVAT,
    preauthorizationVAT,
    preauthorizationAmountVAT,
    preauthorizationAmountWithVAT,
    purchaseAmountWithoutVAT,
    purchaseVAT,
    purchaseAmountVAT,
    purchaseAmountWithVAT,
    preauthorizationStatusId,
    currencyId,
    lastRetryTime,
    lastErrorTypeId,
    lastErrorDetails,
    retriesLeft,
    transactionReference,
    tokenId,
    cardIssuer,
    maskedCardNumber,
    centerTransactionId
FROM paymentDetails";

        public PaymentDetailsRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        public PaymentDetails Create(PaymentDetails paymentDetails)
        {
            try
            {
                // The 23 placeholders are bound in order from Values, and the trailing SELECT
                // last_insert_rowid() returns the rowid the insert just created.
                using (var c = CreateCommand(@"INSERT INTO paymentDetails (
    preauthorizationId,
    rawData,
    transactionTypeId,
    transactionExecutedDateTime,
    preauthorizationAmountWithoutVAT,
    preauthorizationVAT,
    preauthorizationAmountVAT,
    preauthorizationAmountWithVAT,
    purchaseAmountWithoutVAT,
    purchaseVAT,
    purchaseAmountVAT,
    purchaseAmountWithVAT,
    preauthorizationStatusId,
    currencyId,
    lastRetryTime,
    lastErrorTypeId,
    lastErrorDetails,
    retriesLeft,
    transactionReference,
    tokenId,
    cardIssuer,
    maskedCardNumber,
    centerTransactionId)
VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);
SELECT last_insert_rowid()", Values(paymentDetails)))
                {
                    // ExecuteScalar returns the rowid as a boxed long, which must be unboxed to
                    // long before it is narrowed to uint, because casting the boxed value straight
                    // to uint throws. The caller's object gets the id and is returned.
                    paymentDetails.Id = (uint)(long)c.ExecuteScalar();
                    return paymentDetails;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public bool Update(PaymentDetails paymentDetails)
        {
            try
            {
                // The id goes after the 23 values because the WHERE placeholder comes after the 23
                // SET placeholders.
                var args = new List<object>(Values(paymentDetails)) { paymentDetails.Id };
                // changes() counts the rows this UPDATE modified, so the method returns false when
                // no row has that id.
                using (var c = CreateCommand(@"UPDATE paymentDetails SET
    preauthorizationId = ?,
    rawData = ?,
    transactionTypeId = ?,
    transactionExecutedDateTime = ?,
    preauthorizationAmountWithoutVAT = ?,
    preauthorizationVAT = ?,
    preauthorizationAmountVAT = ?,
    preauthorizationAmountWithVAT = ?,
    purchaseAmountWithoutVAT = ?,
    purchaseVAT = ?,
    purchaseAmountVAT = ?,
    purchaseAmountWithVAT = ?,
    preauthorizationStatusId = ?,
    currencyId = ?,
    lastRetryTime = ?,
    lastErrorTypeId = ?,
    lastErrorDetails = ?,
    retriesLeft = ?,
    transactionReference = ?,
    tokenId = ?,
    cardIssuer = ?,
    maskedCardNumber = ?,
    centerTransactionId = ?
WHERE paymentDetailsId = ?;
SELECT changes()", args.ToArray()))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public PaymentDetails Get(uint id)
        {
            // Returns null when no row has this id.
            return GetOne(" WHERE paymentDetailsId = ?", id);
        }

        public PaymentDetails Get(string transactionReference)
        {
            // A reference can occur on several rows, so the one with the highest id, the latest
            // inserted, is returned.
            return GetOne(" WHERE transactionReference = ? ORDER BY paymentDetailsId DESC LIMIT 1", transactionReference);
        }

        public bool Delete(uint id)
        {
            try
            {
                // As in Update, changes() makes the result false when no row had this id.
                using (var c = CreateCommand(@"DELETE FROM paymentDetails WHERE paymentDetailsId = ?;
SELECT changes()", id))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// The transactions with retries left, oldest first.
        /// </summary>
        public List<PaymentDetails> GetFailedTransactionsForRetry()
        {
            try
            {
                // A NULL retriesLeft is not greater than 0, so such rows are left out like rows at
                // 0. Ascending id gives insertion order.
                using (var c = CreateCommand(SelectColumns + " WHERE retriesLeft > 0 ORDER BY paymentDetailsId ASC"))
                using (var r = c.ExecuteReader())
                {
                    // An empty list, not null, comes back when nothing is waiting for a retry.
                    var result = new List<PaymentDetails>();
                    while (r.Read())
                        result.Add(ReadPaymentDetails(r));
                    return result;
                }
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        public bool UpdateCenterTransactionId(string transactionReference, long? centerTransactionId)
        {
            try
            {
                // Unlike Get(string), which returns only the newest row, this writes every row
                // that has the reference, and it returns true if at least one changed.
                using (var c = CreateCommand(@"UPDATE paymentDetails SET
    centerTransactionId = ?
WHERE transactionReference = ?;
SELECT changes()", centerTransactionId, transactionReference))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        private PaymentDetails GetOne(string where, object arg)
        {
            try
            {
                // The where text is appended directly to SelectColumns, so it must begin with a
                // space. Only the first row is read, and null is returned when there is none.
                using (var c = CreateCommand(SelectColumns + where, arg))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadPaymentDetails(r) : null;
            }
            catch (Exception ex) { ReportDatabaseError(ex); throw; }
        }

        /// <summary>
        /// The values in the column order of the INSERT and the UPDATE.
        /// </summary>
        private static object[] Values(PaymentDetails p)
        {
            // A null Preauthorization or Purchase stores four NULLs. ReadAmount turns them back
            // into null because the total column is NULL, so an absent amount survives the round
            // trip.
            return new object[]
            {
                p.PreauthorizationId, p.RawData == null ? null : Convert.ToBase64String(p.RawData), p.TransactionType, p.TransactionExecutedDateTime,
                p.Preauthorization?.IntAmountWithoutVAT, p.Preauthorization?.IntVAT, p.Preauthorization?.IntAmountVAT, p.Preauthorization?.IntAmountWithVAT,
                p.Purchase?.IntAmountWithoutVAT, p.Purchase?.IntVAT, p.Purchase?.IntAmountVAT, p.Purchase?.IntAmountWithVAT,
                p.PreauthorizationStatus, p.Currency, p.LastRetryTime, p.LastErrorType, p.LastErrorDetails, p.RetriesLeft,
                p.TransactionReference, p.TokenId, p.CardIssuer, p.MaskedCardNumber, p.CenterTransactionId
            };
        }

        private static PaymentDetails ReadPaymentDetails(SqlReader reader)
        {
            // The id is read first, then preauthorizationId and rawData, because those two go into
            // the constructor. The remaining columns are read straight into the fields, in
            // SelectColumns order.
            reader.Read(out uint id);
            reader.Read(out uint? preauthorizationId);
            reader.Read(out string rawData);
            var p = new PaymentDetails(preauthorizationId, rawData == null ? null : Convert.FromBase64String(rawData)) { Id = id };
            reader.Read(out p.TransactionType);
            reader.Read(out p.TransactionExecutedDateTime);
            // Each ReadAmount call consumes four columns, so the preauthorization and purchase
            // blocks must stay next to each other and in this order.
            p.Preauthorization = ReadAmount(reader);
            p.Purchase = ReadAmount(reader);
            reader.Read(out p.PreauthorizationStatus);
            reader.Read(out p.Currency);
            reader.Read(out p.LastRetryTime);
            reader.Read(out p.LastErrorType);
            reader.Read(out p.LastErrorDetails);
            reader.Read(out p.RetriesLeft);
            reader.Read(out p.TransactionReference);
            reader.Read(out p.TokenId);
            reader.Read(out p.CardIssuer);
            reader.Read(out p.MaskedCardNumber);
            reader.Read(out p.CenterTransactionId);
            return p;
        }

        /// <summary>
        /// Reads the four amount columns; a NULL total means the amount was never set.
        /// </summary>
        private static PaymentAmount ReadAmount(SqlReader reader)
        {
            reader.Read(out uint? withoutVat);
            reader.Read(out uint? vat);
            reader.Read(out uint? amountVat);
            reader.Read(out uint? withVat);
            // Only the total decides whether an amount exists. For example, columns (100, 20,
            // NULL, 120) give an amount whose IntAmountVAT is 0, while (100, 20, 20, NULL) give
            // null.
            if (withVat == null)
                return null;

            return new PaymentAmount
            {
                IntAmountWithoutVAT = withoutVat ?? 0,
                IntVAT = vat ?? 0,
                IntAmountVAT = amountVat ?? 0,
                IntAmountWithVAT = withVat.Value
            };
        }
    }
}
