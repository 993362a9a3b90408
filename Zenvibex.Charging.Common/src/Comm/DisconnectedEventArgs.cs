/*
 * Event data for Disconnected, exposing the wire whose connection ended.
 */
using System;

namespace Zenvibex.Charging.Common.Comm {
    public class DisconnectedEventArgs : EventArgs {
        public readonly Wire Wire;

        public DisconnectedEventArgs(Wire wire) {
            Wire = wire;
        }
    }
}
