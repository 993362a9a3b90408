/*
 * Stop data for a backend transaction: optional tag, stop time, final meter reading, reason and
 * meter values.
 */
using Zenvibex.Charging.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE
{
    public class TransactionStoppedRequest
    {
        public int BackendTransactionId;
        public IdTag? IdTag;
        public DateTime Timestamp;
        public int MeterStop;
        public Reason Reason;
        public MeterValue[] TransactionData;
    }
}
