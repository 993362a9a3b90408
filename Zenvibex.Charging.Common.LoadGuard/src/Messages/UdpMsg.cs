/*
 * State passed through one asynchronous receive: the socket, the sender endpoint filled in on
 * completion, and a 1024-byte buffer.
 */
using System.Net;
using System.Net.Sockets;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class UdpMsg
    {
        public Socket socket;
        public EndPoint endpoint;
        public byte[] buffer = new byte[1024];
    }
}
