/*
 * Wraps a NetworkState in EventArgs so an event can pass it to its handlers.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    using System;
    using Settings;

    public class NetworkEventArgs : EventArgs
    {
        public NetworkState State;

        public NetworkEventArgs(NetworkState state)
            : base()
        {
            this.State = state;
        }
    }
}
