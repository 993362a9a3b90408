/*
 * Defines a UDP endpoint that starts and stops listening, raises MessageReceived for each parsed
 * datagram, and encodes and sends outgoing messages.
 */
using Zenvibex.Charging.Common.LoadGuard.Messages;
using System;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public interface IUdpFramework
    {
        event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        void Stop();

        void Start();

        byte[]? ConvertOutgoing(UdpFrameworkTxMsg message);

        void SendMessage(UdpFrameworkTxMsg message);

        void RequestSystemAbout();
    }
}
