using Zenvibex.Charging.ChargePoint.Common.BE;
using System;
using System.Threading;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    /// <summary>
    /// A CallInfo item added to the OCPPWorkQueue for calls that will be sent to the Central System.
    /// </summary>
    internal struct CallInfo : IEvent
    {
        public int EventId { readonly get; set; }

        public ICall Call;

        /// <summary>
        /// If not null this indicated that the caller is waiting for the call to complete.
        /// </summary>
        public ManualResetEvent Completed;

        public override string ToString()
        {
            // Call may be null, so ToString falls back to the plain type name.
            return (this.Call != null)
                ? $"CallInfo Type: {this.Call.Type} ConnectorId: {this.Call.ConnectorId} ChargingSessionId {this.Call.ChargingSessionId}"
                : "CallInfo";
        }
    }
}
