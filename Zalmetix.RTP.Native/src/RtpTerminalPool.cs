namespace Zalmetix.RTP.Native
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Diagnostics;
    using Impl;
    using Msg;

#if PUBLICBUILD
    public
#else
    internal
#endif
    class RtpTerminalPool : IConnectionHandler, ITerminalManager, ITerminalHandler
    {
        public event ConnectionEventHandler ConnectionEvent;
        public event FieldEvent FieldEvent;
        public event ButtonEvent KeyEvent;
        public event MenuEvent MenuEvent;
        public event HeartBeartEvent HeartBeatEvent;
        public event PayEvent PayEvent;
        public event EmvEvent EmvEvent;
        public event EmvEvent EmvIcrEvent;
        public event EmvIcrOnlineEvent EmvIcrOnlineEvent;
        public event EmvDteEvent EmvDteEvent;
        public event FirmwareProgressEvent FirmwareProgressEvent;
        public event ConfigProgressEvent ConfigProgressEvent;
        public event FingerPrintEvent FingerPrintEvent;

        private ConcurrentDictionary<int, RtpTerminal> sessionToTerminal = new ConcurrentDictionary<int, RtpTerminal>();
        private ConcurrentDictionary<string, ITerminal> serialToTerminal = new ConcurrentDictionary<string, ITerminal>();
        private readonly IMsgFormatLoader msgFormatLoader;

        public RtpTerminalPool(IMsgFormatLoader msgFormatLoader)
        {
            this.msgFormatLoader = msgFormatLoader;
        }

        public RtpTerminalPool() : this(new RtpMsgFormatLoader())
        {
        }

        public void fireConnectionEvent(ITerminal terminal, ConnectEventType type)
        {
            if (terminal.SerialNumber != null)
            {
                switch (type)
                {
                    case ConnectEventType.Connect:
                        serialToTerminal.TryAdd(terminal.SerialNumber, terminal);
                        break;

                    case ConnectEventType.Disconnect:
                        ITerminal t;
                        serialToTerminal.TryRemove(terminal.SerialNumber, out t);
                        break;
                }
            }

            if (ConnectionEvent != null)
                ConnectionEvent(this, terminal, type);

        }

        public void fireFieldEvent(ITerminal terminal, FieldEventType type, NfcCardType cardType, NfcCardInfo cardInfo)
        {
            if (FieldEvent != null)
                FieldEvent(this, terminal, type, cardType, cardInfo);
        }

        public void fireKeyEvent(ITerminal terminal, TerminalButton key)
        {
            if (KeyEvent != null)
                KeyEvent(this, terminal, key);
        }

        public void fireMenuEvent(ITerminal terminal, byte id, byte entry)
        {
            if (MenuEvent != null)
                MenuEvent(this, terminal, id, entry);
        }

        public void fireHeartBeatEvent(ITerminal terminal)
        {
            if (HeartBeatEvent != null)
                HeartBeatEvent(this, terminal);
        }

        public void firePayEvent(ITerminal terminal, PaymentStatusType status)
        {
            if (PayEvent != null)
                PayEvent(this, terminal, status);
        }

        public void fireEmvEvent(ITerminal terminal, EmvTxnStatusType status, byte[] tlv)
        {
            if (EmvEvent != null)
            {
                EmvEvent(this, terminal, status, tlv);
            }
        }

        public void fireEmvIcrEvent(ITerminal terminal, EmvTxnStatusType status, byte[] tlv)
        {
            if (EmvIcrEvent != null)
            {
                EmvIcrEvent(this, terminal, status, tlv);
            }
        }

        public void fireEmvIcrOnlineEvent(ITerminal terminal, byte[] tlv)
        {
            if (EmvIcrOnlineEvent != null)
            {
                EmvIcrOnlineEvent(this, terminal, tlv);
            }
        }

        public void fireEmvDteEvent(ITerminal terminal, byte status, byte[] tlv)
        {
            if (EmvDteEvent != null)
            {
                EmvDteEvent(this, terminal, status, tlv);
            }
        }

        public void fireFirmwareProgressEvent(ITerminal terminal, string message, double progress)
        {
            if (FirmwareProgressEvent != null)
                FirmwareProgressEvent(this, terminal, message, progress);
        }

        public void fireConfigProgressEvent( ITerminal terminal, string message, double progress )
        {
            if( ConfigProgressEvent != null )
                ConfigProgressEvent(this, terminal, message, progress);
        }

        public void fireFingerEvent(ITerminal terminal, byte result, Int32 status, FingerPTBIR template)
        {
            if (FingerPrintEvent != null)
                FingerPrintEvent( this, terminal, result, status, template );
        }

        public void SendMessage(IConnectionToken token, RtpFrame frame)
        {
            if (OnSendBuffer != null)
                OnSendBuffer(token, frame.MessageBuffer, 0, frame.Length);
            else
                Trace.TraceError("Trying to send buffer without registered delegate");
        }

        public void CloseConnection(IConnectionToken token)
        {
            if (OnCloseConnection != null)
                OnCloseConnection(token);
            else
                Trace.TraceError("Trying to close connection without registered delegate");
        }

        public ITerminal GetTerminal(string serialNumber)
        {
            ITerminal terminal;
            if (serialToTerminal.TryGetValue(serialNumber, out terminal))
                return terminal;
            else
                return null;
        }

        private RtpTerminal createNewTerminal(IConnectionToken token)
        {
            RtpTerminal terminal = new RtpTerminal(msgFormatLoader, this, token);
            this.fireConnectionEvent(terminal, ConnectEventType.Connect);
            return terminal;
        }

        #region IConnectionHandler Members

        public event SendBufferDelegate OnSendBuffer;
        public event CloseConnectionDelegate OnCloseConnection;

        public void ConnectionOpened(IConnectionToken token)
        {
            RtpTerminal terminal = new RtpTerminal(msgFormatLoader, this, token);

            if (sessionToTerminal.TryAdd(token.SessionId, terminal))
            {
                terminal.GetInitialSerialNumber();
            }
            else
                Trace.WriteLine("Attempt to open session that already exists");
        }

        public void ConnectionClosed(IConnectionToken token)
        {
            RtpTerminal terminal = null;
            if (sessionToTerminal.TryRemove(token.SessionId, out terminal))
                this.fireConnectionEvent(terminal, ConnectEventType.Disconnect);
            else
                Trace.WriteLine("Attempt to close session that does not exist");
        }

        public void ReceiveBuffer(IConnectionToken token, byte[] buffer, int offset, int len)
        {
            try
            {
                MemoryStream reader = new MemoryStream(buffer, offset, len);
                while (reader.Position < reader.Length)
                {
                    if (token.PendingFrame == null)
                        token.PendingFrame = new RtpFrame(msgFormatLoader);

                    RtpFrame pendingFrame = (RtpFrame)token.PendingFrame;
                    pendingFrame.Write(reader);
                    if (pendingFrame.IsComplete)
                    {
                        RtpTerminal terminal = sessionToTerminal.GetOrAdd(token.SessionId, (x) => createNewTerminal(token));
                        try
                        {
                            terminal.OnFrameReceived(pendingFrame);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("Failed to parse message. Details : " + ex.Message);
                        }
                        token.PendingFrame = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Failed to parse message. Details : " + ex.Message);
            }
        }

        #endregion IConnectionHandler Members
    }
}
