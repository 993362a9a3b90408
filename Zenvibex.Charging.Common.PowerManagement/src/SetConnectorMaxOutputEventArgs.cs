using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using System;

namespace Zenvibex.Charging.Common.PowerManagement
{
    /// <summary>
    /// Event arguments for the setting the output.
    /// </summary>
    public class SetConnectorMaxOutputEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the request to the handlers of the event; it is a public field, so handlers may
        /// also replace it.
        /// </summary>
        public SetConnectorMaxOutputRequest Request;
    }
}
