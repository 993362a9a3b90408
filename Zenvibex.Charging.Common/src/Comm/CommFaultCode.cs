/*
 * Communication fault codes numbered from 0, so NotImplemented is the default value and
 * ClientDisconnected is 11.
 */
namespace Zenvibex.Charging.Common.Comm
{
    public enum CommFaultCode
    {
        NotImplemented,
        NotSupported,
        InternalError,
        ProtocolError,
        SecurityError,
        FormationViolation,
        PropertyConstraintViolation,
        OccurrenceConstraintViolation,
        TypeConstraintViolation,
        GenericError,
        IdentityMismatch,
        ClientDisconnected
    }
}
