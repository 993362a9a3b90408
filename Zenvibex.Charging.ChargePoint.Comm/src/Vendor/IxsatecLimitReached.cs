/*
 * Builds the vendor TxEnergyLimitReached DataTransfer request for a backend transaction and
 * connector. Unlike the other vendor messages, the data is always XML fragments, whatever protocol
 * is configured.
 */
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;

namespace Zenvibex.Charging.ChargePoint.Comm.Vendor
{
    /// <summary>
    /// Ixsatec EnergyLimitReached notification (DataTransfer.req)
    /// </summary>
    public struct IxsatecLimitReached
    {
        public static DataTransferRequest GenerateRequest(
            int backendTransactionId, 
            int connectorId)
        {
            // For transaction 9999 on connector 2, the data is
            // <idTransaction>9999</idTransaction><connectorId>2</connectorId>.
            return new DataTransferRequest
            {
                VendorId = "IXSATEC",
                MessageId = "TxEnergyLimitReached",
                Data = $"<idTransaction>{backendTransactionId}</idTransaction>" +
                       $"<connectorId>{connectorId}</connectorId>"
            };
        }
    }
}
