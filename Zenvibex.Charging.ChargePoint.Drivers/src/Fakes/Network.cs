using System;
using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated network: no interface state changes, so the GSM events are never raised.
    /// </summary>
    internal class Network : INetwork
    {
        public NetworkState State { get; } = new NetworkState();

        public event EventHandler<NetworkEventArgs>? GsmUp { add { } remove { } }
        public event EventHandler? GsmDown { add { } remove { } }
        public event EventHandler<NetworkEventArgs>? GsmChanged { add { } remove { } }

        public Task<bool> UpdatePrimary() => Task.FromResult(true);

        public Task<bool> SetTimeServers(string[] servers) => Task.FromResult(true);

        public Task ApplySettings() => Task.CompletedTask;
    }
}
