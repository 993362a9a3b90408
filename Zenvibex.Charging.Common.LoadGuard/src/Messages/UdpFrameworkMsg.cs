/*
 * Base for all messages. Peer is the sender on receipt and the destination on send, alongside the
 * header timestamp and packet number.
 */
using System;
using System.Net;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class UdpFrameworkMsg
    {
        public IPEndPoint Peer;

        public DateTime PacketTimeStamp;

        public ushort PacketNumber;
    }
}
