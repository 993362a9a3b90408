/*
 * Carries one parsed incoming message to the MessageReceived handlers.
 */
using System;
using Zenvibex.Charging.Common.LoadGuard.Messages;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public UdpFrameworkMsg Message { get; set; }
    }
}
