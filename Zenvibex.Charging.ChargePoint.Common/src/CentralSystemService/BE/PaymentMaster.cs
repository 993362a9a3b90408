/*
 * Request, response and status records for card payments that involve a master connector and a
 * satellite connector. A satellite connector code is resolved first, which yields its AC or DC
 * charging type or a ConnectorResolveResult error. The four later records, for preauthorization,
 * charging start, billing and settlement, each carry a timestamp and a preauthorizationId that
 * ties them together. Three of them also carry a currency and an amount split into amount without
 * VAT, VAT, VAT amount and total. Unlike PaymentAmount, these amounts are plain decimals, not
 * hundredths.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class CreditCardResolveConnectorRequest
    {
        public string satelliteConnectorCode { get; set; } = default!;
    }

    public class CreditCardResolveConnectorResponse
    {
        /// <summary>
        /// ConnectorChargingType has no zero member, so an unset chargingType is 0, which is
        /// neither AC nor DC.
        /// </summary>
        public ConnectorChargingType chargingType { get; set; } = default!;
        public ConnectorResolveResult result { get; set; } = default!;
        public string? errorDescription { get; set; } = default;
    }

    public enum ConnectorChargingType
    {
        AC = 1,
        DC = 2
    }

    /// <summary>
    /// Zero is UnexpectedError, so a response whose result was never set reads as unexpected;
    /// CodeNotFound and OfflineOrUnresponsive alias two of the other codes.
    /// </summary>
    public enum ConnectorResolveResult
    {
        UnexpectedError = 0,
        Ok = 1,
        MustBeInitiatedFromPaymentMaster = 35302,
        NoSuchSatellite = 35303,
        NoSuchConnector = 35305,
        ConnectorNotAvailable = 35306,
        CommunicationNotEstablished = 35307,
        NotConfiguredAsSatellite = 35308,
        UserOfSatelliteHasNoPaymentMethod = 35309,
        CodeNotFound = NoSuchSatellite,
        OfflineOrUnresponsive = CommunicationNotEstablished
    }

    public class CreditCardPreauthorizationStatus
    {
        public DateTime timestamp = default!;
        /// <summary>
        /// default! on these value-typed fields yields their zero values, so an unset status is
        /// Succeeded, amounts are 0 and the timestamp is DateTime.MinValue.
        /// </summary>
        public CreditCardPreauthorizationStatusEnum status = default!;
        public string? resultDetails = default!;
        public string preauthorizationId = default!;
        public Currency currencyCode = default!;
        public decimal amountWithoutVAT = default!;
        public decimal VAT = default!;
        public decimal amountVAT = default!;
        public decimal amountWithVAT = default!;
        public string? tokenId;
        public string? paymentProcessor;
        public string? cardIssuer;
        public string? maskedCardNumber;
        public string masterConnectorCode = default!;
        public string satelliteConnectorCode = default!;
    }

    public enum CreditCardPreauthorizationStatusEnum
    {
        Succeeded = 0,
        Failed = 1,
        Waived = 2
    }

    public class CreditCardTransactionBillingData
    {
        public DateTime timestamp = default!;
        /// <summary>
        /// transactionId is an int here but a nullable long in the charging-started and settlement
        /// records.
        /// </summary>
        public int transactionId = default!;
        public string transactionNumber = default!;
        public string preauthorizationId = default!;
        public string? paymentProcessor;
        public string satelliteConnectorCode = default!;
        public CreditCardTransactionBillingStatus billingStatus = default!;
        public decimal amountWithoutVAT = default!;
        public decimal VAT = default!;
        public decimal amountVAT = default!;
        public decimal amountWithVAT = default!;
        public Currency currencyCode = default!;
    }

    public enum CreditCardTransactionBillingStatus
    {
        Succeeded = 0,
        Failed = 1,
        Waived = 2
    }

    public class CreditCardChargingStartedOnSatelliteCharger
    {
        public DateTime timestamp = default!;
        public long? transactionId = default!;
        public string? transactionNumber;
        public string preauthorizationId = default!;
        public string satelliteConnectorCode = default!;
        public CreditCardChargingStartedStatus status = default!;
    }

    public enum CreditCardChargingStartedStatus
    {
        Started = 0,
        Rejected = 1,
        Timeout = 2,
        /// <summary>
        /// Failed shares Timeout's value 2, not Rejected's.
        /// </summary>
        ChargingStarted = Started,
        Failed = Timeout
    }

    public class CreditCardSettlementStatus
    {
        public DateTime timestamp = default!;
        public long? transactionId = default!;
        public string preauthorizationId = default!;
        public string? settlementId;
        public CreditCardSettlementStatusEnum settlementStatus = default!;
        public string resultDetails = default!;
        public decimal amountWithoutVAT = default!;
        public decimal VAT = default!;
        public decimal amountVAT = default!;
        public decimal amountWithVAT = default!;
        public Currency currencyCode = default!;
    }

    public enum CreditCardSettlementStatusEnum
    {
        Succeeded = 0,
        Failed = 1,
        Waived = 2
    }
}
