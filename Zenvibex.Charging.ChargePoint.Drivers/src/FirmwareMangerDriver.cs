/*
 * Declares two plain value types that hold IPv4 and IPv6 address settings as IPAddress fields,
 * with no behaviour of their own.
 */
using System.Timers;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Net;
using System.Net.Sockets;
using Zenvibex.Charging.ChargePoint.Common;
using Newtonsoft.Json;
using Zenvibex.Charging.Common; 
using Zenvibex.Charging.ChargePoint.Drivers;
using System.IO.Ports;


namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Copying this struct copies the three references, not the IPAddress objects they point to.
    /// </summary>
    public struct IPv4State
    {
        public IPAddress Address;
        public IPAddress Netmask;
        public IPAddress Gateway;
    }

    public struct IPv6State
    {
        public IPAddress Address;
        /// <summary>
        /// Nullable, so a default instance has no prefix length, just as its address fields are
        /// null.
        /// </summary>
        public int? PrefixLength;
        public IPAddress Gateway;
    }
}
