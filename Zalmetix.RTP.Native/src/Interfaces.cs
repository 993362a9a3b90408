namespace Zalmetix.RTP.Native
{
    using Impl;

    /// <summary>
    /// A connected terminal, as the pool hands it to the application.
    /// </summary>
    public interface ITerminal
    {
        string SerialNumber { get; }
        void EmvCancel();
        void EmvTransaction(byte[] tlv);
        void EmvClearing(byte clearingType, byte[] clearingRecord, int timeoutMs = 60000);
    }

    /// <summary>
    /// Looks up the connected terminals.
    /// </summary>
    public interface ITerminalManager
    {
        ITerminal GetTerminal(string serialNumber);
    }

    /// <summary>
    /// What a terminal calls back: sending and closing on its connection, and the events it raises.
    /// </summary>
    internal interface ITerminalHandler
    {
        void SendMessage(IConnectionToken token, RtpFrame frame);
        void CloseConnection(IConnectionToken token);
        void fireConnectionEvent(ITerminal terminal, ConnectEventType type);
        void fireFieldEvent(ITerminal terminal, FieldEventType type, NfcCardType cardType, NfcCardInfo cardInfo);
        void fireKeyEvent(ITerminal terminal, TerminalButton key);
        void fireMenuEvent(ITerminal terminal, byte id, byte entry);
        void fireHeartBeatEvent(ITerminal terminal);
        void firePayEvent(ITerminal terminal, PaymentStatusType status);
        void fireEmvEvent(ITerminal terminal, EmvTxnStatusType status, byte[] tlv);
        void fireEmvIcrEvent(ITerminal terminal, EmvTxnStatusType status, byte[] tlv);
        void fireEmvIcrOnlineEvent(ITerminal terminal, byte[] tlv);
        void fireEmvDteEvent(ITerminal terminal, byte status, byte[] tlv);
        void fireFirmwareProgressEvent(ITerminal terminal, string message, double progress);
        void fireConfigProgressEvent(ITerminal terminal, string message, double progress);
        void fireFingerEvent(ITerminal terminal, byte result, int status, FingerPTBIR template);
    }

    /// <summary>
    /// The protocol side of a transport: the transport reports opened and closed connections and
    /// the bytes received, and sends or closes through the two events.
    /// </summary>
    public interface IConnectionHandler
    {
        event SendBufferDelegate OnSendBuffer;
        event CloseConnectionDelegate OnCloseConnection;
        void ConnectionOpened(IConnectionToken token);
        void ConnectionClosed(IConnectionToken token);
        void ReceiveBuffer(IConnectionToken token, byte[] buffer, int offset, int len);
    }

    /// <summary>
    /// One transport connection; PendingFrame holds a frame whose bytes have not all arrived.
    /// </summary>
    public interface IConnectionToken
    {
        int SessionId { get; }
        object PendingFrame { get; set; }
    }
}
