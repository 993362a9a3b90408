using System;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.Common.PowerManagement
{
    /// <summary>
    /// Event arguments for measuring maximum current.
    /// </summary>
    public class MeasureMaxCurrentEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the request to the handlers of the event; it is a public field, so handlers may
        /// also replace it.
        /// </summary>
        public MeasureMaxCurrentRequest Request;
    }
}
