/*
 * Payment error codes numbered from 1, so 0 has no name. The alias names share the values 1, 2, 4
 * and 7. UNKNOWN is the distinct value 8 and Unknown aliases it, while the codes from 9 to 15 are
 * distinct values.
 */
namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    public enum PaymentExceptionCode
    {
        TerminalNotConnected = 1,
        TerminalConnected = 2,
        PaymentError = 3,
        CouldBeConnectionError = 4,
        ZenvibexBug = 5,
        DatabaseError = 6,
        CardNotPresented = 7,

        // the payment terminal's (ChargePoint.Payment) and the payment service's (ChargePoint.Services) names
        TERMINAL_CONNECTION_ERROR = TerminalNotConnected,
        CommFailure = TerminalNotConnected,
        NoError = TerminalConnected,
        PREAUTH_CANCEL_ERROR = CouldBeConnectionError,
        BusyOrTimeout = CouldBeConnectionError,
        DeclinedByCardholder = CardNotPresented,
        UNKNOWN = 8,
        Unknown = UNKNOWN,
        TransactionNotRepeated = 9,
        Preauthorize = 10,
        CancelPreauthorization = 11,
        ProtocolFailure = 12,
        PersistentError = 13,
        SysError = 14,
        Cancelled = 15,
    }
}
