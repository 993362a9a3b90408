/*
 * Event data for Connected, exposing the newly connected wire.
 */
using System;

namespace Zenvibex.Charging.Common.Comm {
    public class ConnectedEventArgs : EventArgs {
        public Wire Wire;

        public ConnectedEventArgs(Wire wire) {
            Wire = wire;
        }
    }
}
