/*
 * Defines the value sets carried by the terminal events and used in terminal settings. Members
 * take the default sequential values from 0 unless shown otherwise. Some enums also add alias
 * names that share an existing value.
 */
namespace Zalmetix.RTP.Native
{
    public enum ConnectEventType
    {
        Connect,
        Disconnect,
        // the payment adapter's (ChargePoint.Payment) names
        CONNECT = Connect,
        DISCONNECT = Disconnect,
    }

    public enum FieldEventType
    {
        Activated,
        Timeout,
    }

    public enum NfcCardType
    {
        None,
        Iso14443A,
        Iso14443B,
        Felica,
        Iso15693,
        I18000P3M3,
        I18092MPI,
        I18092MPT,
        Mifare,
    }

    public enum TerminalButton
    {
        /// <summary>
        /// Num_0 through Num_9 have the values 0 to 9, so for these members (int)key is the digit;
        /// Comma follows as 10.
        /// </summary>
        Num_0, Num_1, Num_2, Num_3, Num_4, Num_5, Num_6, Num_7, Num_8, Num_9,
        Comma, Fn1, Fn2, Fn3, Cancel, Stop, Menu, Help, Ok,
    }

    public enum PaymentStatusType
    {
        PaymentSuccess,
        ScanCard,
        CardFound,
        Transaction,
        BalanceSuccess,
        Buffered,
        InvalidState,
        MissingSam,
        InvalidCard,
        NoCard,
        Cancelled,
        PaymentFailed,
        BalanceFailed,
    }

    /// <summary>
    /// Result of an EMV transaction, from the RESULT-FLD of its event.
    /// </summary>
    public enum EmvTxnStatusType
    {
        Approved,
        Error,
        Partial,
        InvalidCard,
        Canceled,
        NoCard,
        CardRead,
        Declined,
        // the payment adapter's (ChargePoint.Payment) names
        UserAbort,
        AbortFromTerminalPanel,
        Failure,
        TerminalError,
        AbortFromHost,
        /// <summary>
        /// This is the only alias in this enum and shares Canceled's value 4, so ToString on that
        /// value may yield either name.
        /// </summary>
        FinTecTransactionCanceled = Canceled,
    }

    public enum EmvIcrOnlineResult
    {
        Approved,
        Declined,
    }

    public enum Display
    {
        Customer,
        Retailer,
    }

    public enum Antenna
    {
        Customer,
        Retailer,
    }

    public enum SamSlotVoltage
    {
        Iso,
        Fixed_1v8,
        Fixed_3v,
        Fixed_5v,
    }
}
