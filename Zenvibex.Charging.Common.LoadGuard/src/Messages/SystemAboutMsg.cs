/*
 * Received system-about reply, holding only the shared sender details.
 */
namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class SystemAboutMsg : UdpFrameworkMsg
    {
        public ClientInfo ClientInfo;
    }
}
