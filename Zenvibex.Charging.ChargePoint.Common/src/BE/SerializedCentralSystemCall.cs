/*
 * A central system call kept as serialized text, together with its type, call id, optional
 * connector and session, event and error flags, a TimeSpan timestamp and a retry count.
 */
using Zenvibex.Charging.ChargePoint.Common.BE;
using System;

namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public class SerializedCentralSystemCall
    {
        public CentralSystemCallType Type;
        public long CallId;
        public int? ConnectorId;
        public long? ChargingSessionId;
        public bool IsEventNotification;
        public bool HasErrorCode;
        public TimeSpan Timestamp;
        public int NumRetries;
        public string SerializedContent;
    }
}
