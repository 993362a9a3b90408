/*
 * Builds a CreditCardPreauthorizationStatus record from a preauthorization's payment details and
 * sends it to the central system inside a vendor DataTransfer request, with the record serialised
 * to JSON as its Data.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.Common;
using PaymentDetails = Zenvibex.Charging.ChargePoint.Common.BE.PaymentDetails;
using PreauthorizationStatus = Zenvibex.Charging.ChargePoint.Common.BE.PreauthorizationStatus;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal partial class PaymentService
    {
        /// <summary>
        /// Tells the center the outcome of a preauthorization made for a satellite connector
        /// (DataTransfer CreditCardPreauthorizationStatus), without waiting. A null
        /// paymentDetails is reported as failed.
        /// </summary>
        private void SendCreditCardPreauthorizationStatus(PaymentDetails paymentDetails, string masterCode, string chargerCode, string connectorCode)
        {
            // Succeeded is reported only for an Authorized status; any other status, or null
            // details, gives Failed. resultDetails prefers LastErrorDetails and falls back to the
            // status name, so it is null only when the details are null. The satellite code joins
            // charger and connector with a hyphen: charger "3" and connector "2" give "3-2".
            var status = new CreditCardPreauthorizationStatus()
            {
                timestamp = DateTime.UtcNow.TruncateToMS(),
                status = paymentDetails?.PreauthorizationStatus == PreauthorizationStatus.Authorized
                    ? CreditCardPreauthorizationStatusEnum.Succeeded
                    : CreditCardPreauthorizationStatusEnum.Failed,
                resultDetails = paymentDetails?.LastErrorDetails ?? paymentDetails?.PreauthorizationStatus.ToString(),
                preauthorizationId = paymentDetails?.TransactionReference,
                masterConnectorCode = masterCode,
                satelliteConnectorCode = $"{chargerCode}-{connectorCode}"
            };
            // Currency, amounts and card data are set only when details exist; a missing
            // Preauthorization leaves all four amounts at 0 instead of null.
            if (paymentDetails != null)
            {
                status.currencyCode = paymentDetails.Currency;
                status.amountWithoutVAT = paymentDetails.Preauthorization?.AmountWithoutVAT ?? 0;
                status.VAT = paymentDetails.Preauthorization?.VAT ?? 0;
                status.amountVAT = paymentDetails.Preauthorization?.AmountVAT ?? 0;
                status.amountWithVAT = paymentDetails.Preauthorization?.AmountWithVAT ?? 0;
                status.tokenId = paymentDetails.TokenId;
                status.cardIssuer = paymentDetails.CardIssuer;
                status.maskedCardNumber = paymentDetails.MaskedCardNumber;
            }

            // The message id tells the center how to read Data, so it must match the record type
            // serialised into it.
            var call = new DataTransferCall()
            {
                Request = new DataTransferRequest()
                {
                    VendorId = "Zenvibex",
                    MessageId = "CreditCardPreauthorizationStatus",
                    Data = JsonHelper.Serialize(status)
                }
            };

            // The returned task is dropped, so the method returns as soon as the send is started.
            CommHandlerProvider.Instance.SendAsync(call);
        }
    }
}
