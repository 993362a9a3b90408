/*
 * Declares the callback signatures of the RTP terminal layer. The application-facing events each
 * pass the RtpTerminalPool that raised them and the terminal concerned, matching the fire methods
 * of ITerminalHandler. The two transport callbacks are the types of IConnectionHandler's
 * OnSendBuffer and OnCloseConnection, through which the protocol side writes bytes to, or closes,
 * a connection identified only by its token.
 */
namespace Zalmetix.RTP.Native
{
    using Impl;

    public delegate void ConnectionEventHandler(RtpTerminalPool sender, ITerminal terminal, ConnectEventType type);
    public delegate void FieldEvent(RtpTerminalPool sender, ITerminal terminal, FieldEventType type, NfcCardType cardType, NfcCardInfo cardInfo);
    public delegate void ButtonEvent(RtpTerminalPool sender, ITerminal terminal, TerminalButton key);
    public delegate void MenuEvent(RtpTerminalPool sender, ITerminal terminal, byte id, byte entry);
    public delegate void HeartBeartEvent(RtpTerminalPool sender, ITerminal terminal);
    public delegate void PayEvent(RtpTerminalPool sender, ITerminal terminal, PaymentStatusType status);
    public delegate void EmvEvent(RtpTerminalPool sender, ITerminal terminal, EmvTxnStatusType status, byte[] tlv);
    public delegate void EmvIcrOnlineEvent(RtpTerminalPool sender, ITerminal terminal, byte[] tlv);
    public delegate void EmvDteEvent(RtpTerminalPool sender, ITerminal terminal, byte status, byte[] tlv);
    /// <summary>
    /// FirmwareProgressEvent and ConfigProgressEvent have the same parameters but are distinct
    /// delegate types, so a method fits both yet an instance of one cannot be assigned to the
    /// other.
    /// </summary>
    public delegate void FirmwareProgressEvent(RtpTerminalPool sender, ITerminal terminal, string message, double progress);
    public delegate void ConfigProgressEvent(RtpTerminalPool sender, ITerminal terminal, string message, double progress);
    public delegate void FingerPrintEvent(RtpTerminalPool sender, ITerminal terminal, byte result, int status, FingerPTBIR template);

    /// <summary>
    /// Only len bytes starting at offset are to be sent from buffer; len is a long here, while
    /// IConnectionHandler.ReceiveBuffer takes an int length.
    /// </summary>
    public delegate void SendBufferDelegate(IConnectionToken token, byte[] buffer, int offset, long len);
    public delegate void CloseConnectionDelegate(IConnectionToken token);

    /// <summary>
    /// Called with the response frame that carries a command's sequence number.
    /// </summary>
    internal delegate void RtpCompletionListener(ITerminal terminal, RtpFrame responseFrame);
}
