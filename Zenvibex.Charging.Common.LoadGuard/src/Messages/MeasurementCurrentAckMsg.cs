/*
 * Acknowledges a current measurement datagram; it adds no fields, so it encodes as the 21-byte
 * common acknowledgement.
 */
using System;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class MeasurementCurrentAckMsg : UdpFrameworkAckMsg
    {
	    public MeasurementCurrentAckMsg(DateTime timeStamp, ushort packetNumber) : base(UdpFrameworkMsgType.AckCurrent, timeStamp, packetNumber)
        {
        }
    }
}
