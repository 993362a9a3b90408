/*
 * Meter readings for one connector, with the backend transaction id when there is one.
 */
namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class MeterValuesRequest
    {
        public int ConnectorId;
        public int? BackendTransactionId;
        public MeterValue[] MeterValue;
    }
}
