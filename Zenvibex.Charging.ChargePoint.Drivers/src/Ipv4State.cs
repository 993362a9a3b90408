/*
 * Value type holding one IPv4 address, netmask and gateway. Its value equality lets a freshly read
 * configuration be compared with the stored one to detect a change.
 */
using System;
using System.Net;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public struct Ipv4State
    {
        public IPAddress Address;
        public IPAddress Netmask;
        public IPAddress Gateway;

        public bool Equals(Ipv4State other)
        {
            // The static object.Equals accepts null on either side and otherwise uses IPAddress
            // value equality, so two separately parsed equal addresses match.
            return Equals(Address, other.Address) && Equals(Netmask, other.Netmask) &&
                   Equals(Gateway, other.Gateway);
        }

        public override bool Equals(object obj)
        {
            return obj is Ipv4State other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Address, Netmask, Gateway);
        }

        public static bool operator ==(Ipv4State left, Ipv4State right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Ipv4State left, Ipv4State right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gives empty text when no address is set. The gateway part is appended only when a
        /// gateway is present.
        /// </summary>
        public override string ToString() => Address != null
            ? $"{Address} mask {Netmask}" + (Gateway == null ? "" : $" gateway {Gateway}")
            : "";
    }
}
