/*
 * Holds one card payment's record: preauthorization and purchase amounts, status, currency, retry
 * and error bookkeeping, card identifiers and optional raw bytes, with a ToString summary.
 * PaymentAmount stores money as unsigned integer hundredths and exposes decimal views, so amounts
 * keep at most two decimal places. TransactionType and PreauthorizationStatus give several
 * spellings the same numeric value, so names from different sources compare equal.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings;
using System.Text;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class PaymentDetails
    {
        /// <summary>
        /// A new instance starts as a Preauthorization stamped with the current UTC time and a zero
        /// amount; Purchase stays null until assigned.
        /// </summary>
        public TransactionType? TransactionType = BE.TransactionType.Preauthorization;
        public DateTime? TransactionExecutedDateTime = DateTime.UtcNow;
        public PaymentAmount? Purchase = null;
        public PaymentAmount? Preauthorization = new PaymentAmount();

        public uint? Id;
        /// <summary>
        /// PreauthorizationStatus numbers start at 1, so this field's default of 0 matches no named
        /// status until it is set.
        /// </summary>
        public PreauthorizationStatus PreauthorizationStatus;
        public Currency Currency;
        public DateTime? LastRetryTime;
        public PaymentExceptionCode? LastErrorType;
        public string? LastErrorDetails;
        public int? RetriesLeft;
        public string? TransactionReference;
        public string? TokenId;
        public string? CardIssuer;
        public string? MaskedCardNumber;
        public long? CenterTransactionId;

        /// <summary>
        /// Only the two-argument constructor sets PreauthorizationId; the parameterless one leaves
        /// it and RawData null.
        /// </summary>
        public uint? PreauthorizationId { get; }
        public byte[]? RawData { get; private set; }


        public PaymentDetails(uint? preauthorizationId, byte[] rawData)
        {
            this.PreauthorizationId = preauthorizationId;
            this.RawData = rawData;
        }

        public PaymentDetails()
        {
        }

        public void RemoveRawData()
        {
            this.RawData = null;
        }

        public override string ToString()
        {
            // Null amounts print as empty text because of the null-conditional access.
            StringBuilder sb = new StringBuilder(
                $"PaymentDetails: id={Id}, preauthorizationId={PreauthorizationId}, status={this.PreauthorizationStatus.ToString()}, " +
                $"preauthorizationAmount={this.Preauthorization?.AmountWithVAT}, purchaseAmount={this.Purchase?.AmountWithVAT}, TransactionType={this.TransactionType}, LastErrorDetails={this.LastErrorDetails}, RetriesLeft={this.RetriesLeft}");
            if (this.TransactionExecutedDateTime != null)
                sb.Append($", TransactionExecutedDateTime={this.TransactionExecutedDateTime:yyyy-MM-dd HH:mm:ss.fff}");
            sb.Append(", preauthorizationCurrency=" + Currency.ToString());
            if (LastRetryTime != null)
                sb.Append($", LastRetryTime={LastRetryTime:yyyy-MM-dd HH:mm:ss.fff}");
            if(LastErrorType != null)
                sb.Append($", LastErrorType=" + LastErrorType.ToString());
            // RawData prints as uppercase hex with the separators removed: the bytes 0x0A, 0xFF
            // become 0AFF.
            if (RawData != null)
                sb.Append($", RawData=" + BitConverter.ToString(RawData).Replace("-", ""));

            return sb.ToString();
        }
    }

    public class PaymentAmount
    {
        public uint IntAmountWithoutVAT;
        public uint IntVAT;
        public uint IntAmountVAT;
        public uint IntAmountWithVAT;

        public PaymentAmount()
        {
        }

        public PaymentAmount(decimal amountWithoutVat, decimal vat, decimal amountVat, decimal amountWithVat)
        {
            // Each value is scaled to hundredths and truncated toward zero: 12.345 becomes 1234,
            // which reads back as 12.34. A scaled value outside the uint range, such as a negative
            // amount of one cent or more, throws OverflowException.
            this.IntAmountWithoutVAT = (uint)(amountWithoutVat * 100m);
            this.IntVAT = (uint)(vat * 100m);
            this.IntAmountVAT = (uint)(amountVat * 100m);
            this.IntAmountWithVAT = (uint)(amountWithVat * 100m);
        }

        /// <summary>
        /// vat is a percentage: an amount of 100.00 at 20 gives a VAT amount of 20.00 and a total
        /// of 120.00, computed in decimal before truncation.
        /// </summary>
        public PaymentAmount(decimal amountWithoutVat, decimal vat) : this(amountWithoutVat, vat, amountWithoutVat * vat / 100m, amountWithoutVat + (amountWithoutVat * vat / 100m))
        {

        }

        public decimal AmountWithoutVAT => (decimal) this.IntAmountWithoutVAT / 100m;
        public decimal VAT => (decimal) this.IntVAT / 100m;
        public decimal AmountVAT => (decimal) this.IntAmountVAT / 100m;
        public decimal AmountWithVAT => (decimal) this.IntAmountWithVAT / 100m;

        public override string ToString()
        {
            return $"WithoutVAT: {AmountWithoutVAT} VAT: {VAT} AmountVAT: {AmountVAT} WithVAT: {AmountWithVAT}";
        }
    }

    /// <summary>
    /// Numbered from 1, so default(TransactionType) matches no name.
    /// </summary>
    public enum TransactionType
    {
        Preauthorization = 1,
        CancelPreauthorization = 2,
        ExecutePurchase = 3,
        PREAUTHORIZATION = Preauthorization,
        CANCELPREAUTHORIZATION = CancelPreauthorization,
        PURCHASE = ExecutePurchase
    }

    public enum PreauthorizationStatus
    {
        Approved = 1,
        Canceled = 2,
        InvalidCard = 3,
        Declined = 4,
        NoCard = 5,
        Error = 6,
        DataError = 7,

        // the payment terminal's (ChargePoint.Payment) and the payment service's (ChargePoint.Services) names
        Authorized = Approved,
        Cancelled = Canceled,
        UserAbort = Canceled,
        AbortFromTerminalPanel = Canceled,
        CardNotPresented = NoCard,
        Failed = Error,
        Failure = Error,
        OtherError = Error,
        InvalidResponse = DataError,
        /// <summary>
        /// These three get their own values, 8 to 10, after the aliases.
        /// </summary>
        Duplicate = 8,
        ConnectionError = 9,
        UnrecognizedStatus = 10,
    }
}
