/*
 * Request for system details; it has no payload, so it encodes as the bare 11-byte header.
 */
using Zenvibex.Charging.Common.LoadGuard.Messages;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class SystemAboutRequestMsg : UdpFrameworkTxMsg
    {
        public SystemAboutRequestMsg() : base(UdpFrameworkMsgType.SystemAbout)
        {

        }
    }
}
