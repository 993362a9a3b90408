/*
 * Sender details decoded from boot and system-about datagrams. IpAddress comes from the UDP
 * sender, and every other field comes from payload bytes 11 to 46.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class ClientInfo
    {
        public IPAddress IpAddress;

        public long Uptime;
        public ulong SerialNumber;
        public ushort HwVersion;
        public ushort BlVersion;
        public ushort SwVersion;
        public byte[] Mac = new byte[6];
        public ulong CalibrationTimeStamp;
    }
}
