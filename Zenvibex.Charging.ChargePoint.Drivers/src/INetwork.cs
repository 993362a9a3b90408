/*
 * Declares network control over the eth0, eth1 and GSM interfaces, whose states NetworkState
 * groups, with GSM up, down and changed events and async UpdatePrimary, SetTimeServers and
 * ApplySettings calls.
 */
using System;
using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public enum NetworkInterfaceEnum
    {
        Other,
        Eth0,
        Eth1,
        Gsm
    }

    public struct NetworkState
    {
        public NetworkInterfaceState Eth0;
        public NetworkInterfaceState Eth1;
        public NetworkInterfaceState Gsm;
    }

    public interface INetwork
    {
        NetworkState State { get; }

        event EventHandler<NetworkEventArgs>? GsmUp;
        /// <summary>
        /// Unlike GsmUp and GsmChanged, GsmDown carries no event data.
        /// </summary>
        event EventHandler? GsmDown;
        event EventHandler<NetworkEventArgs>? GsmChanged;

        Task<bool> UpdatePrimary();

        Task<bool> SetTimeServers(string[] servers);

        Task ApplySettings();
    }
}
