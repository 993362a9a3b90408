/*
 * Received boot announcement: the sender details plus a charge point serial read from bytes 47 to
 * 54.
 */
using System.Net.NetworkInformation;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class BootMsg : UdpFrameworkMsg
    {
        public ClientInfo ClientInfo;
        public ulong ChargePointSerialNumber;
    }
}
