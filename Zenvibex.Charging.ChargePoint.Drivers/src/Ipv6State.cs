/*
 * Value type for one IPv6 address, prefix length and gateway. It has value equality and is used
 * like its IPv4 counterpart to detect whether a re-read configuration differs from the stored one.
 */
using System;
using System.Net;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public struct Ipv6State
    {
        public IPAddress Address;
        public int? PrefixLength;
        public IPAddress Gateway;

        public bool Equals(Ipv6State other)
        {
            // Two null prefix lengths compare equal, while a set prefix and an unset prefix
            // differ.
            return Equals(Address, other.Address) && PrefixLength == other.PrefixLength &&
                   Equals(Gateway, other.Gateway);
        }

        public override bool Equals(object obj)
        {
            return obj is Ipv6State other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Address, PrefixLength, Gateway);
        }

        public static bool operator ==(Ipv6State left, Ipv6State right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Ipv6State left, Ipv6State right)
        {
            return !(left == right);
        }

        /// <summary>
        /// A null PrefixLength still prints the slash, so the address is followed by a bare '/'.
        /// </summary>
        public override string ToString() => Address != null
            ? $"{Address}/{PrefixLength}" + (Gateway == null ? "" : $" gateway {Gateway}")
            : "";
    }
}
