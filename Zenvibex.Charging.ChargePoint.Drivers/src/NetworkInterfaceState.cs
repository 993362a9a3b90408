/*
 * Snapshot of one connman service as the network driver tracks it, read from the service's
 * property dictionary. It holds the object path, state text, MAC address, IPv4 and IPv6 settings
 * and the time the service was first seen. The constructor fills every field, while Update later
 * refreshes only the state and addresses and reports whether anything changed.
 */
using Zenvibex.Charging.Common;
using Tmds.DBus;
using System;
using System.Collections.Generic;
using System.Net;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public struct NetworkInterfaceState
    {
        public ObjectPath? Path;
        public string State;
        public TimeSpan? ConnectedSince;
        public string Mac;
        public Ipv4State Ipv4;
        public Ipv6State Ipv6;
        /// <summary>
        /// A default instance, as stored after removal, has no ConnectedSince and so reads as not
        /// connected.
        /// </summary>
        public bool Connected => ConnectedSince != null;

        public NetworkInterfaceState(ObjectPath path, TimeSpan? connectedSince,
            IDictionary<string, object> serviceProps)
        {
            Path = path;
            // Indexing throws when State is missing, unlike ReadState, which Update uses and which
            // yields null.
            State = serviceProps["State"] as string;
            ConnectedSince = connectedSince;
            Mac = ReadMac(serviceProps);
            Ipv4 = ReadIPv4State(serviceProps);
            Ipv6 = ReadIPv6State(serviceProps);
        }

        /// <summary>
        /// Path, MAC and ConnectedSince keep their values. Each part is compared by value equality,
        /// so a refreshed but identical reading returns false.
        /// </summary>
        public bool Update(IDictionary<string, object> serviceProps)
        {
            var modified = false;

            var state = ReadState(serviceProps);
            if (state != State)
            {
                State = state;
                modified = true;
            }

            var ipv4State = ReadIPv4State(serviceProps);
            if (ipv4State != Ipv4)
            {
                Ipv4 = ipv4State;
                modified = true;
            }

            var ipv6State = ReadIPv6State(serviceProps);
            if (ipv6State != Ipv6)
            {
                Ipv6 = ipv6State;
                modified = true;
            }

            return modified;
        }


        private static string ReadState(IDictionary<string, object> serviceProps)
        {
            if (!serviceProps.TryGetValue("State", out var state))
                return null;

            return (string)state;
        }

        private static string ReadMac(IDictionary<string, object> serviceProps)
        {
            if (!serviceProps.TryGetValue("Ethernet", out var ethernetProps))
                return null;

            if (((IDictionary<string, object>)ethernetProps).TryGetValue("Address", out var address))
                return (string)address;

            return null;
        }

        private static Ipv4State ReadIPv4State(IDictionary<string, object> serviceProps)
        {
            var result = new Ipv4State();

            if (!serviceProps.TryGetValue("IPv4", out var obj))
                return result;

            // The casts and IPAddress.Parse throw on unexpected types or text. Missing keys just
            // leave the matching fields null.
            var props = (IDictionary<string, object>)obj;

            if (props.TryGetValue("Address", out obj))
                result.Address = IPAddress.Parse((string)obj);

            if (props.TryGetValue("Netmask", out obj))
                result.Netmask = IPAddress.Parse((string)obj);

            if (props.TryGetValue("Gateway", out obj))
                result.Gateway = IPAddress.Parse((string)obj);

            return result;
        }


        private static Ipv6State ReadIPv6State(IDictionary<string, object> serviceProps)
        {
            var result = new Ipv6State();

            if (!serviceProps.TryGetValue("IPv6", out var obj))
                return result;

            var props = (IDictionary<string, object>)obj;


            if (props.TryGetValue("Address", out obj))
                result.Address = IPAddress.Parse((string)obj);

            if (props.TryGetValue("PrefixLength", out obj))
                result.PrefixLength = (byte)obj;

            if (props.TryGetValue("Gateway", out obj))
                result.Gateway = IPAddress.Parse((string)obj);

            return result;
        }

        public override string ToString()
        {
            // Uptime is Utils.Now minus the stored start, and an instance with no start prints
            // Down.
            return $"  Path:  {Path}\n" +
                   $"  State: {State}\n" +
                   $"  MAC:   {Mac}\n" +
                   $"  IPv4:  {Ipv4}\n" +
                   $"  IPv6:  {Ipv6}\n" +
                   $"  {(ConnectedSince != null ? $"Up for {Utils.Now - ConnectedSince}" : "Down")}";
        }
    }
}
