/*
 * Acknowledges a full measurement datagram; it adds no fields, so it encodes as the 21-byte common
 * acknowledgement.
 */
using System;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class MeasurementAllAckMsg : UdpFrameworkAckMsg
    {
        public MeasurementAllAckMsg(DateTime timestamp, ushort packetNumber) : base(UdpFrameworkMsgType.AckAll, timestamp, packetNumber)
        {
        }
    }
}
