/*
 * Exception for payment terminal failures that carries a PaymentExceptionCode, so callers can
 * branch on the kind of failure instead of parsing the message.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.Payment
{
    public class PaymentTerminalException : ApplicationException
    {
        /// <summary>
        /// Keeps the enum's default value when the parameterless constructor is used.
        /// </summary>
        public Common.BE.PaymentExceptionCode Code;
        public PaymentTerminalException()
        { }
        public PaymentTerminalException(Common.BE.PaymentExceptionCode code, string message, Exception innerException) : base(message, innerException)
        {
            Code = code;
        }

        public PaymentTerminalException(Common.BE.PaymentExceptionCode code, string message) : this(code, message, null)
        {
        }
    }
}
