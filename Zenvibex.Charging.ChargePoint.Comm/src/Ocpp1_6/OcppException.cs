/*
 * Carries an OcppFaultEnum value alongside the exception message, and prints both together as its
 * string form.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    using System;

    public class OcppException : ApplicationException
    {
        public OcppFaultEnum Fault { get; }

        public OcppException(OcppFaultEnum fault, string message) : base(message)
        {
            Fault = fault;
        }

        public override string ToString()
        {
            // Replaces the default exception text, so the type name and stack trace are not
            // included.
            return $"OCPP Fault {Fault}: {Message}";
        }
    }
}
