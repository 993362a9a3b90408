/*
 * Exception carrying a CommFaultCode; the description becomes its message.
 */
using System;

namespace Zenvibex.Charging.Common.Comm {
    public class CommFaultException : Exception {
        public CommFaultCode FaultCode { get; }

        public CommFaultException(CommFaultCode faultCode, string description) : base(description) {
            FaultCode = faultCode;
        }
    }
}
