namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    /// <summary>
    /// OCPP fault categories. The SOAP handler names them by subcode; the OCPP-J wire names them by
    /// the side at fault, so the Sender_/Receiver_ members are the same faults under those names.
    /// </summary>
    public enum OcppFaultEnum
    {
        SecurityError,
        IdentityMismatch,
        ProtocolError,
        InternalError,
        NotSupported,
        SendTimeoutExceededViolation,
        PropertyConstraintViolation1,
        TooFarInFutureViolation,
        TransactionIdNotIntegerException,
        ValueOutOfBoundsException,

        Sender_SecurityError = SecurityError,
        Sender_ProtocolError = ProtocolError,
        Receiver_InternalError = InternalError,
        Receiver_NotSupported = NotSupported
    }

    /// <summary>
    /// SOAP 1.2 fault Code/Value, without its namespace prefix.
    /// </summary>
    public enum FaultCodeEnum
    {
        Sender,
        Receiver,
        PropertyConstraintViolation,
        FormationViolation
    }

    /// <summary>
    /// SOAP 1.2 fault Subcode/Value, without its namespace prefix.
    /// </summary>
    public enum FaultSubcodeEnum
    {
        SecurityError,
        IdentityMismatch,
        ProtocolError,
        InternalError,
        NotSupported,
        SendTimeoutExceededViolation,
        PropertyConstraintViolation,
        TooFarInFutureViolation,
        TransactionIdNotInteger,
        TransactionIdOutOfRange
    }

    /// <summary>
    /// Fault code as read from the SOAP envelope: plain strings, parsed into the enums by
    /// SerializedFault.ToFault.
    /// </summary>
    public class SerializedFaultCode
    {
        public string Value;
        public SerializedFaultSubcode Subcode;
    }

    public class SerializedFaultSubcode
    {
        public string Value;
    }
}
