/*
 * Drives a terminal over a framed command/reply protocol. Each command builds an RtpFrame from a
 * message name and arguments, tags it with a one-byte number from takeSequenceNum and passes it to
 * handler.SendMessage. OnFrameReceived hands EVENT frames to handler callbacks and routes every
 * other frame to the listener kept in delegateMap under that frame's sequence number. Most
 * commands block in sendFrame(frame, millis) until that listener fires or the wait times out, then
 * checkResultMsg throws on a failing RESULT-FLD. Transfers repeat this exchange for each chunk,
 * and GetInitialSerialNumber returns before its reply arrives.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Zalmetix.RTP.Native.Msg;

namespace Zalmetix.RTP.Native.Impl
{
    /// <summary>
    /// A terminal using the Rtp Protocol.
    /// </summary>
    class RtpTerminal : ITerminal
    {
        /// <summary>
        /// Wait in milliseconds that SyncTimeout starts with. GetDTSdata uses it directly, so
        /// changing SyncTimeout does not change that method's wait.
        /// </summary>
        private const int DEFAULT_SYNC_TIMEOUT = 30000;

        /// <summary>
        /// Passed into every RtpFrame this class builds, both for commands sent and as the source
        /// for the frames handed to OnFrameReceived.
        /// </summary>
        private readonly IMsgFormatLoader msgFormatLoader;
        /// <summary>
        /// Outbound path and event sink: frames leave through SendMessage, and terminal events,
        /// progress reports and connection changes are reported through its fire methods.
        /// </summary>
        private readonly ITerminalHandler handler;
        /// <summary>
        /// Identifies this terminal's connection to the handler and is passed with each SendMessage
        /// and CloseConnection call.
        /// </summary>
        private readonly IConnectionToken token;
        /// <summary>
        /// Pending replies keyed by sequence number. sendFrame(frame, listener) adds an entry, and
        /// OnFrameReceived or a timed-out synchronous send removes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, RtpCompletionListener> delegateMap = new ConcurrentDictionary<int, RtpCompletionListener>();
        /// <summary>
        /// The sequence number is a byte, so it wraps from 255 back to 0. It is the key in
        /// delegateMap, which means at most 256 commands can be outstanding before their keys
        /// clash. takeSequenceNum increments it atomically, so calls from several threads each get
        /// their own number.
        /// </summary>
        private int nextSequenceNum = 0;

        /// <summary>
        /// Starts null. It is set from a matching VERSION-MSG reply in GetInitialSerialNumber and
        /// overwritten by each HEART-BEAT-EVT.
        /// </summary>
        private string serialNumber = null;

        /// <summary>
        /// Set by FirmwareCancel and polled before each firmware chunk. FirmwareUpgrade clears it
        /// on entry, so a cancel requested before an upload starts is discarded.
        /// </summary>
        private bool bFWcancel = false;
        private bool bCFGcancel = false;

        public RtpTerminal(IMsgFormatLoader msgFormatLoader, ITerminalHandler handler, IConnectionToken token)
        {
            // Stores its arguments and sends nothing; the first frame goes out only when a command
            // method is called.
            this.msgFormatLoader = msgFormatLoader;
            SyncTimeout = DEFAULT_SYNC_TIMEOUT;

            this.token = token;
            this.handler = handler;
        }

        /// <summary>
        /// Wait in milliseconds that most synchronous commands pass to sendFrame. Echo, both
        /// manifests, EmvClearing, PvpReadFile, GetDTSdata, the file-system commands and LoadTest
        /// use their own values instead.
        /// </summary>
        public int SyncTimeout { get; set; }

        public string SerialNumber
        {
            // Null until a matching version reply or a heartbeat event supplies a value.
            get { return serialNumber; }
        }

        #region Preconnect Ops (Called before connection is fully established)

        /// <summary>
        /// To request the serial number from the version info and announce the connection
        /// </summary>
        public void GetInitialSerialNumber()
        {
            // Option byte 0, the same frame GetVersion sends with its default argument.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "VERSION-CMD", takeSequenceNum(), (byte)0);

            // Runs on the frame-delivery thread when the reply arrives. By then this method has
            // already returned, so callers learn the outcome only through the Connect event or the
            // closed connection.
            RtpCompletionListener listener = delegate(ITerminal terminal_a, RtpFrame responseFrame_a)
            {
                // Any reply other than VERSION-MSG closes the connection. A VERSION-MSG whose text
                // has no serialnr pattern leaves the connection open but never fires Connect.
                if (responseFrame_a.RtpHeader.Definition.Name.Equals("VERSION-MSG"))
                {
                    Debug.WriteLine("Version message");
                    string version = responseFrame_a.GetBodyField<String>("VERSION-FLD");
                    // Captures the word characters between the quotes after serialnr=. For text
                    // containing serialnr="X1Y2" the group is X1Y2, and an empty quoted value
                    // still matches and yields an empty serial.
                    Match match = Regex.Match(version, "serialnr=\"(?<serial>\\w*)\"");
                    if (match.Success)
                    {
                        serialNumber = match.Groups["serial"].Value;
                        // Connect is announced only after serialNumber is stored, so handlers can
                        // read SerialNumber from inside the event.
                        handler.fireConnectionEvent(this, ConnectEventType.Connect);
                    }
                }
                else
                {
                    handler.CloseConnection(token);
                }
            };

            // Registers the listener and returns at once. No timeout applies to this entry, unlike
            // the synchronous sendFrame.
            sendFrame(txmFrame, listener);
        }

        /// <summary>
        /// To Get the Version
        /// </summary>
        public string GetVersion(byte opt = 0)
        {
            // opt is copied into the frame unchanged.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "VERSION-CMD", takeSequenceNum(), opt);
            // Nearly every command follows this shape: block for the reply up to the given wait,
            // let checkResultMsg throw on a failing result code, then read the typed body field. A
            // missed wait throws OperationTimeoutException.
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<String>("VERSION-FLD");
                
            
        }

        /// <summary>
        /// To get the status
        /// </summary>
        public string GetStatus()
        {
            // STATUS-CMD carries no arguments beyond the sequence number.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "STATUS-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<String>("STATUS-FLD");

            
        }

        /// <summary>
        /// To set the display contents
        /// </summary>
        public void SetDisplayMessage(Display display, string displayString)
        {
            // The display enum becomes a wire byte through getOrdinalForDisplay (Customer 0,
            // Retailer 1). An unknown value throws ArgumentException before anything is sent.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SET-MESSAGE-CMD", takeSequenceNum(), getOrdinalForDisplay(display), displayString);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To set the menu display contents
        /// </summary>
        public void SetDisplayMenu(Display display, MenuLayout menu)
        {
            // The menu is sent as the array that MenuLayout.AsArray returns, as one frame
            // argument.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SHOW-MENU-CMD", takeSequenceNum(), menu.AsArray());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To Clear the display
        /// </summary>
        public void ClearDisplay(Display display)
        {
            // Same display mapping as SetDisplayMessage, with no text field.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "CLR-DISPLAY-CMD", takeSequenceNum(), getOrdinalForDisplay(display));
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// Enable Key Events
        /// </summary>
        public void EnableKeyEvents()
        {
            // Byte 1 switches key events on; presses are then handled as KEY-EVENT-EVT frames in
            // OnFrameReceived.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "KEY-EVENT-CMD", takeSequenceNum(), (byte)1);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To Disable Key Events
        /// </summary>
        public void DisableKeyEvents()
        {

            // Byte 0 switches key events off; otherwise the command is identical to
            // EnableKeyEvents.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "KEY-EVENT-CMD", takeSequenceNum(), (byte)0);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

        }

        /// <summary>
        /// To play a buzzer pattern
        /// </summary>
        public void PlayBuzzer(BuzzerPattern[] patterns)
        {
            // Payload layout: one count byte, then Frequency and Duration for each pattern, each
            // written in the binary form BinaryWriter uses for its declared type.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            // The count is cast to a byte, so only its low 8 bits survive: 256 patterns would be
            // announced as 0 while 256 pairs still follow.
            writer.Write((Byte)patterns.Length);
            foreach (BuzzerPattern pattern in patterns)
            {
                writer.Write(pattern.Frequency);
                writer.Write(pattern.Duration);
            }

            // The serialized bytes go into the frame as a single argument.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "PLAY-BUZ-CMD", takeSequenceNum(), stream.ToArray());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To play an led pattern (?)
        /// </summary>
        public void PlayLeds(LedPattern[] patterns)
        {
            // Same count-then-pairs layout as PlayBuzzer, with Pattern in place of Frequency. The
            // count byte truncates the same way.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write((Byte)patterns.Length);
            foreach (LedPattern pattern in patterns)
            {
                writer.Write(pattern.Pattern);
                writer.Write(pattern.Duration);
            }

            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "PLAY-LED-CMD", takeSequenceNum(), stream.ToArray());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        #endregion
        #region NFC Operations


        /// <summary>
        /// To scan for cards
        /// </summary>
        public void ScanCard(bool mifareMode, uint timeout)
        {
            // The type byte is 2 when mifareMode is set and 0 otherwise, followed by a fixed 1 and
            // the timeout. Only the result code of the reply is checked; this method returns
            // nothing about a card.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SCAN-CARD-CMD", takeSequenceNum(), (mifareMode ? (Byte)2 : (Byte)0), (byte)1, timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To scan for cards
        /// </summary>
        public void ScanCard(uint type, uint timeout)
        {
            // Same frame as the other overload, but the caller picks the type byte. type is cast
            // to byte, so values above 255 keep only their low 8 bits: 258 becomes 2.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SCAN-CARD-CMD", takeSequenceNum(), (byte)type, (byte)1, timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To exchange an APDU with the card
        /// </summary>
        public byte[] ExchangePICCApdu(byte[] apdu)
        {
            // The APDU bytes are forwarded unchanged, and the card's answer comes back in
            // APDU-FLD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EX-CARD-APDU-CMD", takeSequenceNum(), apdu);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<Byte[]>("APDU-FLD");
        }

        /// <summary>
        /// To Get the Type A card info
        /// </summary>
        public NfcTypeACardInfo GetTypeACardInfo()
        {
            // INFO-FLD is read as a fixed layout: 2 ATQ bytes, SAK, UID length, a 12-byte UID
            // area, ATS length and a 255-byte ATS area, 272 bytes in all.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "CARD-INFO-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            byte[] cardInfo = rcvFrame.GetBodyField<Byte[]>("INFO-FLD");

            BinaryReader reader = new BinaryReader(new MemoryStream(cardInfo));

            byte[] atq = new byte[2];
            // Read fills only what the stream still holds, so a short INFO-FLD leaves the rest of
            // each buffer zero.
            reader.Read(atq, 0, 2);

            byte sak = reader.ReadByte();
            byte uidLength = reader.ReadByte();
            byte[] uid = new byte[12];
            reader.Read(uid, 0, uid.Length);

            byte atsLength = reader.ReadByte();
            byte[] ats = new byte[255];
            reader.Read(ats, 0, ats.Length);

            // Trims the fixed areas to the announced lengths: with uidLength 7, realUid gets the
            // first 7 of the 12 UID bytes. A UID length above 12 makes BlockCopy throw
            // ArgumentException.
            byte[] realUid = new byte[(int)uidLength];
            Buffer.BlockCopy(uid, 0, realUid, 0, (int)uidLength);
            uid = realUid;

            byte[] realAts = new byte[(int)atsLength];
            Buffer.BlockCopy(ats, 0, realAts, 0, (int)atsLength);
            ats = realAts;

            // Nothing in this layout supplies the RATS flag, so false is passed.
            return new NfcTypeACardInfo(NfcCardType.Iso14443A, sak, atq, uid, ats, false);
        }

        /// <summary>
        /// To Get the Type B card info
        /// </summary>
        public NfcTypeBCardInfo GetTypeBCardInfo()
        {
            // Same CARD-INFO-CMD as GetTypeACardInfo, but the reply is read with the type B
            // layout: 12 PUPI bytes, an app-data length byte and a 256-byte app-data area.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "CARD-INFO-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            byte[] cardInfo = rcvFrame.GetBodyField<Byte[]>("INFO-FLD");

            BinaryReader reader = new BinaryReader(new MemoryStream(cardInfo));

            byte[] pupi = new byte[12];
            reader.Read(pupi, 0, 12);

            byte appDataLength = reader.ReadByte();
            byte[] appData = new byte[256];
            reader.Read(appData, 0, 256);

            // Only the announced number of app-data bytes is kept. The PUPI keeps all 12 bytes,
            // and the att argument is passed as 0 because this layout holds no such field.
            byte[] realAppData = new byte[(int)appDataLength];
            Buffer.BlockCopy(appData, 0, realAppData, 0, (int)appDataLength);
            appData = realAppData;

            return new NfcTypeBCardInfo(NfcCardType.Iso14443B, 0, pupi, appData);
        }

        /// <summary>
        /// To Cancel card scan
        /// </summary>
        public void CancelScan()
        {
            // Sent as its own synchronous command, so it waits up to SyncTimeout like any other.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SCAN-CANCEL-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

        }

        /// <summary>
        /// To update Mifare keys
        /// </summary>
        public void SetMifareSectorKeys(MifareSectorKeys[] sectorKeys, bool isKeyA)
        {
            // Each entry is written as SectorId followed by exactly the first 6 bytes of
            // SectorKey, with no count prefix. A key shorter than 6 bytes makes Write throw
            // ArgumentException before anything is sent.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            foreach (MifareSectorKeys sectorKey in sectorKeys)
            {
                writer.Write(sectorKey.SectorId);
                writer.Write(sectorKey.SectorKey, 0, 6);
            }

            // The key-type flag (1 for isKeyA, 0 otherwise) comes before the packed entries. An
            // empty sectorKeys array sends an empty payload.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SET-MIFARE-KEYS-CMD", takeSequenceNum(), (isKeyA ? (Byte)1 : (Byte)0), stream.ToArray());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To Read Mifare blocks
        /// </summary>
        public MifareBlockData[] ReadMifareBlocks(byte[] blockList)
        {
            // blockList goes out as raw block numbers, one byte each.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "READ-MIFARE-CMD", takeSequenceNum(), blockList);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            byte[] blockData = rcvFrame.GetBodyField<Byte[]>("BLOCK-DATA-FLD");
            // Each requested block must come back as 17 bytes: its number, then 16 data bytes. For
            // two blocks the field must be exactly 34 bytes, or OperationProtocolException is
            // thrown.
            if (blockData.Length != blockList.Length * 17)
            {
                throw new OperationProtocolException("Did not received the expected 17 bytes per block");
            }

            MifareBlockData[] data = new MifareBlockData[blockList.Length];

            byte position = 0;
            // Walks the field in 17-byte steps. Each block number is taken from the reply rather
            // than from blockList, so the result follows the reply's order.
            for (int count = 0; count < blockData.Length; )
            {
                byte blockNum = blockData[count++];
                byte[] member = new byte[16];
                Buffer.BlockCopy(blockData, count, member, 0, 16);
                count += 16;

                data[position++] = new MifareBlockData(blockNum, member);
            }

            return data;
        }

        /// <summary>
        /// To Write to Mifare blocks
        /// </summary>
        public void WriteMifareBlocks(MifareBlockData[] blockData)
        {
            // Mirrors the read layout: the block number, then the first 16 bytes of BlockData for
            // each entry, with no count prefix. BlockData shorter than 16 bytes makes Write throw
            // ArgumentException.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            foreach (MifareBlockData data in blockData)
            {
                writer.Write(data.BlockNumber);
                writer.Write(data.BlockData, 0, 16);
            }

            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "WRITE-MIFARE-CMD", takeSequenceNum(), stream.ToArray());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }


        #endregion
        #region Terminal Ops

        /// <summary>
        /// To Get the settings data from the terminal
        /// </summary>
        public string GetSettings(uint aid)
        {
            // A zero uint comes before aid in the request.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SETTINGS-GET-CMD", takeSequenceNum(), 0u, aid);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<String>("SETTINGS-FLD");
        }

        /// <summary>
        /// To Set the terminal settings data.
        /// The XML string is encoded with UTF-8 character set.
        /// </summary>
        public void SetSettings(string xml)
        {            
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SETTINGS-SET-CMD", takeSequenceNum(), xml);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To Get the date time from the terminal
        /// </summary>
        public UInt32 GetDateTime()
        {
            // Returns TIMESTAMP-FLD as it is. GetTime sends the same command and reads the same
            // field.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TIME-GET-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<UInt32>("TIMESTAMP-FLD");
        }

        /// <summary>
        /// To Set the date time
        /// </summary>
        public void SetDateTime(uint unixTimestamp)
        {
            // The same TIME-SET-CMD frame that SetTime builds.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TIME-SET-CMD", takeSequenceNum(), unixTimestamp);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To Restart the terminal
        /// </summary>
        public void Restart()
        {
            // FirmwareUpgrade calls this after a successful manifest, so its timeout or error code
            // surfaces from that method too.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "RESTART-CMD", takeSequenceNum(), (byte)'U', (byte)1);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }
        #endregion
        #region SAM Operations

        public byte[] PowerOnSAM(uint samSlotId, SamSlotVoltage voltage)
        {
            // samSlotId is truncated to a byte, and the voltage is mapped by
            // getOrdinalForSamVoltage. HIST-FLD of the reply is returned.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SAM-POWER-ON-CMD", takeSequenceNum(), (byte)samSlotId, getOrdinalForSamVoltage(voltage));
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<Byte[]>("HIST-FLD");
        }


        /// <summary>
        /// To Power off the SAM
        /// </summary>
        public void PowerOffSAM(uint samSlotId)
        {
            // samSlotId is truncated to a byte in the same way as in PowerOnSAM.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SAM-POWER-OFF-CMD", takeSequenceNum(), (byte)samSlotId);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

        }

        /// <summary>
        /// To Exchange APDU messages
        /// </summary>
        public Byte[] ExchangeSAMApdu(uint samSlotId, Byte[] apdu)
        {
            // Slot byte, then the APDU. The SAM's answer is read from APDU-FLD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EX-SAM-APDU-CMD", takeSequenceNum(), (byte)samSlotId, apdu);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<Byte[]>("APDU-FLD");
        }

        #endregion
        #region Client/Server Ops

        public Byte[] Echo(Byte[] echoBytes)
        {
            // The echoed bytes are returned from DATA-FLD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "ECHO-CMD", takeSequenceNum(), echoBytes);

            // Echo waits a fixed 1000 ms instead of SyncTimeout, so a slow link can time out here
            // while other commands succeed.
            RtpFrame rcvFrame = sendFrame(txmFrame, 1000);
            checkResultMsg(rcvFrame);
            return rcvFrame.GetBodyField<Byte[]>("DATA-FLD");

        }

        #endregion
        #region Finger API
        public void CaptureFinger(byte purpose, int timeout)
        {
            // timeout is cast to uint, so a negative int becomes a large unsigned value: -1
            // becomes 4294967295.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FINGER-CAPTURE-CMD", takeSequenceNum(), purpose, (uint)timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void CancelFinger()
        {
            // Takes no arguments beyond the sequence number.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FINGER-CANCEL-CMD", takeSequenceNum());

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        #endregion
        #region Payment API

        public void GetToken(uint timeout)
        {
            // timeout is sent as a uint field; the wait for the reply still uses SyncTimeout.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TOKEN-CMD", takeSequenceNum(), timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void DoPayment(uint cents, uint timeout)
        {
            // cents and timeout go out as two uints in that order. The reply wait is SyncTimeout,
            // whatever timeout says.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "PAYMENT-CMD", takeSequenceNum(), cents, timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void GetBalance(uint timeout)
        {
            // Same shape as GetToken, with BALANCE-CMD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "BALANCE-CMD", takeSequenceNum(), timeout);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void AbortPayment()
        {
            // PAYRESET-CMD takes no arguments.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "PAYRESET-CMD", takeSequenceNum());

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public BufferInfo GetBufferInfo(DateTime start, DateTime end)
        {
            // Seconds since 1970-01-01 00:00, ignoring DateTime.Kind: a start of 1970-01-02 00:00
            // gives 86400. The cast to UInt32 drops fractional seconds.
            UInt32 unix_start = (UInt32)((start - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            UInt32 unix_end = (UInt32)((end - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);

            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "BUFFERINFO-CMD", takeSequenceNum(), unix_start, unix_end);

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            BufferInfo info = new BufferInfo();

            // Each count is read from its own named field of the reply into the matching
            // BufferInfo property.
            info.AmountBuffered = rcvFrame.GetBodyField<UInt32>("AMOUNT_BUFFERED-FLD");
            info.AmountFailed = rcvFrame.GetBodyField<UInt32>("AMOUNT_FAILED-FLD");
            info.AmountSucceeded = rcvFrame.GetBodyField<UInt32>("AMOUNT_SUCCEEDED");
            info.NumberBuffered = rcvFrame.GetBodyField<UInt32>("NUMBER_BUFFERED-FLD");
            info.NumberFailed = rcvFrame.GetBodyField<UInt32>("NUMBER_FAILED-FLD");
            info.NumberSucceeded = rcvFrame.GetBodyField<UInt32>("NUMBER_SUCCEEDED-FLD");
            return info;
        }

        public byte LastTransactionStatus()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TRXINFO-CMD", takeSequenceNum());

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            // RESULT-FLD has already passed checkResultMsg, so the byte returned is 0 or 0x0a.
            return rcvFrame.GetBodyField<byte>("RESULT-FLD");
        }

        #endregion

        #region Table Maintenance

        public void FirmwareCancel()
        {
            // Only sets the flag. FirmwareUpgrade sees it before its next chunk, so a chunk
            // already being sent still completes.
            bFWcancel = true;
        }
        public void FirmwareUpgrade(string filename)
        {
            // Clears any earlier cancel so each upload starts uncancelled.
            bFWcancel = false;
            int blockSize = 1408;       //small blocksize to allow response to complete quickly so further transactions can take place
            byte[] chunk = new byte[blockSize];
            // Byte offset of the next chunk. It is sent with each chunk and drives the progress
            // percentage.
            UInt32 sizesent = 0;
            long filesize;
            int readsize = 0;

            FileStream file;
            try
            {
                // Open failures are wrapped in a plain Exception whose InnerException holds the
                // cause.
                file = new FileStream(filename, FileMode.Open, FileAccess.Read);
                filesize = file.Length;
            }
            catch (Exception e)
            {
                throw new Exception("Could not open firmware file", e);
            }
            try
            {
                if (file != null)
                {
                    // The EFRfile is built from the open stream and its header is read before any
                    // chunk is sent. Position is then reset so the upload starts from byte 0.
                    EFRfile efrfile = new EFRfile(file);
                    EFRfile.EFR_HEADER header = efrfile.getHeader();

                    //restart reading at the beginning of the file
                    file.Position = 0;
                    //read a chunk, send it to the terminal in a message
                    //repeat as long as the response is positive
                    bool EOFblock = false;
                    while (!EOFblock)
                    {
                        // The cancel flag is checked once per loop pass. When it is set, the loop
                        // ends without sending, and the code after the finally takes the cancel
                        // branch.
                        if (bFWcancel == false)
                        {
                            // A short read marks the last chunk: a 3000-byte file goes out as
                            // 1408, 1408 and 184 bytes. A file whose size is a multiple of 1408
                            // ends with an empty chunk, because its final read returns 0.
                            readsize = file.Read(chunk, 0, blockSize);
                            if (readsize != blockSize)
                            {
                                //erase trailing bytes
                                byte[] smaller = new byte[readsize];
                                Array.Copy(chunk, 0, smaller, 0, readsize);
                                chunk = smaller;
                                EOFblock = true;
                            }
                            // sizesent is the byte offset of this chunk, so for the 3000-byte file
                            // the offsets run 0, 1408 and 2816.
                            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FIRMWARE-BLOCK-CMD", takeSequenceNum(), sizesent, chunk);
                            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
                            checkResultMsg(rcvFrame);       //throws exception if not acceptable

                            sizesent += (uint)readsize;
                            // Progress is bytes sent over file size times 100: after the first
                            // chunk of a 2816-byte file it reports 50. An empty file divides 0 by
                            // 0 and reports NaN.
                            handler.fireFirmwareProgressEvent(this, "Uploading", sizesent / (float)filesize * 100);
                        }
                        else
                        {
                            EOFblock = true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure inside the loop, including timeouts and terminal error codes, is
                // rethrown wrapped, and the finally still closes the file.
                throw new Exception("Error occured sending firmware", e);
            }
            finally
            {
                file.Close();
            }


            // A cancel seen inside the loop takes the else branch. So does a cancel set after the
            // last chunk but before this check, even though every chunk was sent.
            if (bFWcancel == false)
            {
                //after the complete file has been sent, tell the terminal to complete the task.
                //terminal should calculate checksum, check validity, and apply firmware if checksum is valid.
                handler.fireFirmwareProgressEvent(this, "Manifesting", (double)100);
                // The manifest waits 120000 ms instead of SyncTimeout.
                RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FIRMWARE-MANIFEST-CMD", takeSequenceNum());
                RtpFrame rcvFrame = sendFrame(txmFrame, 120000);
                checkResultMsg(rcvFrame);       //throws exception if not acceptable

                //restart the terminal
                Restart();
            }
            else
            {
                // A cancelled upload reports the Canceled stage at 100 and then throws, so callers
                // see cancellation as an exception. No manifest or restart is sent.
                handler.fireFirmwareProgressEvent(this, "Canceled", (double)100);
                throw new Exception("Firmware upload canceled");
            }
        }

        //index is the index for the *VAW
        public void ConfigUpdate(string filename, int index)
        {
            int blockSize = 1408;       //small blocksize to allow response to complete quickly so further transactions can take place
            byte[] chunk = new byte[blockSize];
            UInt32 sizesent = 0;
            UInt32 filesize;
            int readsize = 0;

            FileStream file;
            try
            {
                // Same open-and-wrap handling as FirmwareUpgrade. The length is cast to UInt32
                // because the manifest carries it as that type.
                file = new FileStream(filename, FileMode.Open, FileAccess.Read);
                filesize = (UInt32)file.Length;
            }
            catch (Exception e)
            {
                throw new Exception("Could not open firmware file", e);
            }
            try
            {
                //restart reading at the beginning of the file
                file.Position = 0;
                bool EOFblock = false;
                // Same chunking as FirmwareUpgrade but with no cancel check: 1408-byte chunks, and
                // a short or empty final chunk ends the loop.
                while (!EOFblock)
                {
                    readsize = file.Read(chunk, 0, blockSize);
                    if (readsize != blockSize)
                    {
                        //erase trailing bytes
                        byte[] smaller = new byte[readsize];
                        Array.Copy(chunk, 0, smaller, 0, readsize);
                        chunk = smaller;
                        EOFblock = true;
                    }
                    // Each block carries the target index, its byte offset and the data, in that
                    // order.
                    RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "CONFIG-BLOCK-CMD", takeSequenceNum(), index, sizesent, chunk);
                    RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
                    checkResultMsg(rcvFrame);       //throws exception if not acceptable

                    sizesent += (uint)readsize;
                    // Progress uses float division: 2112 of 4224 bytes reports 50. An empty file
                    // reports NaN.
                    handler.fireConfigProgressEvent(this, "Uploading", (float)sizesent / (float)filesize * 100);
                }

            }
            catch (Exception e)
            {
                throw new Exception("Error occured sending firmware", e);
            }
            finally
            {
                file.Close();
            }

            //after the complete file has been sent, tell the terminal to complete the task.
            //terminal should calculate checksum, check validity, and apply the configuration if checksum is valid.
            handler.fireConfigProgressEvent(this, "Manifesting", (double)100);
            // The manifest repeats index, carries the total file size and waits 120000 ms. Unlike
            // FirmwareUpgrade, no restart follows.
            RtpFrame txmFrame2 = new RtpFrame(msgFormatLoader, "CONFIG-MANIFEST-CMD", takeSequenceNum(), index, filesize);
            RtpFrame rcvFrame2 = sendFrame(txmFrame2, 120000);
            checkResultMsg(rcvFrame2);       //throws exception if not acceptable
        }

        #endregion
        #region EMV
        /// <summary>
        /// To start an EMV transaction
        /// </summary>
        public void EmvTransaction(Byte[] tlv)
        {
            // The TLV bytes pass through unchanged, and nothing in the reply is read beyond the
            // result code.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-TRANSACTION-CMD", takeSequenceNum(), tlv);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To inject EMV data
        /// </summary>
        public void EmvDataInject(Byte[] tlv)
        {
            // Same pass-through shape as EmvTransaction, with EMV-DATA-INJECT-CMD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-DATA-INJECT-CMD", takeSequenceNum(), tlv);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To start an EMV ICR transaction
        /// </summary>
        public void EmvIcrTransaction(Byte[] tlv)
        {
            // Same pass-through shape as EmvTransaction, with EMV-ICR-TRANSACTION-CMD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-ICR-TRANSACTION-CMD", takeSequenceNum(), tlv);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To complete an online EMV ICR transaction
        /// </summary>
        public void EmvIcrOnlineCmd(EmvIcrOnlineResult onlineResult, Byte[] tlv)
        {
            // onlineResult maps Approved to 1 and Declined to 2. Any other value throws
            // ArgumentException before the frame is sent.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-ICR-ONLINE-CMD", takeSequenceNum(), getOrdinalForIcrOnlineResult(onlineResult), tlv);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To start an EMV DTE transaction
        /// </summary>
        public void EmvDteTransaction(Byte[] tlv)
        {
            // Same pass-through shape as EmvTransaction, with EMV-DTE-TRANSACTION-CMD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-DTE-TRANSACTION-CMD", takeSequenceNum(), tlv);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To cancel an EMV transaction
        /// </summary>
        public void EmvCancel()
        {
            // EMV-CANCEL-CMD takes no arguments and waits up to SyncTimeout.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-CANCEL-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To perform clearing of transactions held buffered on an EMV terminal.
        /// </summary>
        public void EmvClearing(byte clearingType, byte[] clearingRecord, int timeoutMs=60000)
        {
            // Uses the caller's timeoutMs, 60000 by default, instead of SyncTimeout.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-CLEARING-CMD", takeSequenceNum(), clearingType, clearingRecord);
            RtpFrame rcvFrame = sendFrame(txmFrame, timeoutMs);
            checkResultMsg(rcvFrame);
        }

        /// <summary>
        /// To get the EMV transaction data from the Torn Log
        /// </summary>
        public byte[] EmvGetTornLog(byte option)
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-TORNLOG-CMD", takeSequenceNum(), option);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            byte[] tlv;
            // An absent or unreadable TLV-FLD yields an empty array rather than null. The EMV
            // events in OnFrameReceived pass null in that case.
            try
            {
                tlv = rcvFrame.GetBodyField<Byte[]>("TLV-FLD");
            }
            catch
            {
                tlv = new byte[0];
            }
            return tlv;
        }

        /// <summary>
        /// To cause an EMV Batch processing
        /// </summary>
        public void EmvBatch()
        {
            // EMV-BATCH-CMD takes no arguments.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EMV-BATCH-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        #endregion
        #region modules

        public byte[] PvpReadFile(byte fileAddress, uint offset, uint length, int timeoutMs=60000)
        {
            //No checking done here of offset and length. Caller should ensure this is not larger than 0x20000
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "PVP-READ-FILE-CMD", takeSequenceNum(), (uint)fileAddress, offset, length);
            // Waits timeoutMs, 60000 by default. fileAddress is widened to uint in the request.
            RtpFrame rcvFrame = sendFrame(txmFrame, timeoutMs);
            checkResultMsg(rcvFrame);
            return rcvFrame.GetBodyField<Byte[]>("DATA");
        }
        #endregion

        /// <summary>
        /// To disconnect a terminal instance
        /// </summary>
        public void Disconnect(Boolean pause)
        {
            //If we did have requested that the cloud is paused then also request Pause on
            //the terminal. 
            if (pause)
            {
                // Pause is requested before the connection closes. If this exchange throws,
                // CloseConnection is not reached and the exception propagates.
                RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "CLOUD-PAUSE-CMD", takeSequenceNum());
                RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
                checkResultMsg(rcvFrame);
            }

            // Without pause, the connection is closed without sending anything to the terminal.
            handler.CloseConnection(token);
        }


        public void TestNFC(Antenna antenna)
        {
            // Antenna maps Customer to 0 and Retailer to 1; anything else throws
            // ArgumentException.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TESTNFC-CMD", takeSequenceNum(), getOrdinalForAntenna(antenna));

            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }


        /// <summary>
        /// To Set  display test contents
        /// </summary>
        public void SetLcdTest(Display display, byte pattern)
        {
            // The display byte from getOrdinalForDisplay, then the caller's pattern byte.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SET-LCDTEST-CMD", takeSequenceNum(), getOrdinalForDisplay(display), pattern);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public byte[] ReadEeprom(uint offset, uint length)
        {
            // offset and length go out as two uints, and the bytes come back in DATA-FLD.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "READ-EEPROM-CMD", takeSequenceNum(), offset, length);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            return rcvFrame.GetBodyField<Byte[]>("DATA-FLD");
        }

        public void WriteEeprom(uint offset, uint length, byte[] data)
        {
            // length is sent as its own field ahead of data.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "WRITE-EEPROM-CMD", takeSequenceNum(), offset, length, data);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void MaxQTest()
        {
            // This test command and the three after it carry no arguments, and only their result
            // codes are checked.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "MAXQ-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void ExtSocketTest()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EXTSOCKET-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void ExtFlashTest()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EXTFLASHTEST-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void MDBTest()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "MDBTEST-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void SetTime(uint timestamp)
        {
            // The same frame as SetDateTime.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TIME-SET-CMD", takeSequenceNum(), timestamp);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public uint GetTime()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TIME-GET-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            // The same exchange as GetDateTime.
            return rcvFrame.GetBodyField<uint>("TIMESTAMP-FLD");
        }

        public void EnableSingleTestTxn(uint hid)
        {
            // hid is sent as a uint.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "TST_SINGLE_TXN-CMD", takeSequenceNum(), hid);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        #region file-upload-operations

        /// <summary>
        /// To Get the EVA-DTS data from the terminal
        /// </summary>
        public string GetDTSdata(string dexheader)
        {
            // Text builds up across replies. The result is empty only if the first reply's
            // DATA-FLD is empty.
            string dts = "";
            Byte[] result = null;
            int i = 0;
            // The first request, which carries dexheader, is tried up to four times. continue
            // jumps to the while test, so i goes 0, 1, 2, 3, and a failure at i == 3 rethrows that
            // exception.
            do
            {
                try{
                    RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EVADTS-DATA-GET-CMD", takeSequenceNum(), dexheader);
                    // Uses DEFAULT_SYNC_TIMEOUT rather than SyncTimeout for every request of this
                    // transfer.
                    RtpFrame rcvFrame = sendFrame(txmFrame, DEFAULT_SYNC_TIMEOUT);
                    checkResultMsg(rcvFrame);
                    result = rcvFrame.GetBodyField<Byte[]>("DATA-FLD");
                    // Bytes are decoded with Encoding.Default, the platform's default encoding,
                    // before being appended.
                    dts = dts + Encoding.Default.GetString(result);
                }catch(Exception e){
                    if( i == 3 ) throw e;
                    continue;
                }
                // Reached only on success, and leaves the retry loop.
                break;
            }while(i++ < 3);

            // Follow-up requests send an empty header and repeat until a reply's DATA-FLD is
            // empty. They are not retried, so one failure ends the transfer with an exception.
            while (result.Length != 0)
            {
                RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EVADTS-DATA-GET-CMD", takeSequenceNum(), "");
                RtpFrame rcvFrame = sendFrame(txmFrame, DEFAULT_SYNC_TIMEOUT);
                checkResultMsg(rcvFrame);
                result = rcvFrame.GetBodyField<Byte[]>("DATA-FLD");
                dts = dts + Encoding.Default.GetString(result);
            }
            return dts;
        }

        public void CleanFlashLog()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FLASH-CLEAR-LOG-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public string GetFlashLog(int offset, int length)
        {
            // offset and length are sent as ints, and DATA-FLD is read as a string.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FLASH-GET-LOG-CMD", takeSequenceNum(), offset, length);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            return rcvFrame.GetBodyField<String>("DATA-FLD");
        }

        public string GetFlashConfigLog()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FLASH-GET-LOGCFG-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
            return rcvFrame.GetBodyField<String>("DATA-FLD");
        }

        public void SetFlashConfigLog(string xml)
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "FLASH-SET-LOGCFG-CMD", takeSequenceNum(), xml);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public void SetTlvData(uint type, Byte[] data)
        {
            // type goes out as a uint, followed by the raw data.
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "SET_TLV-CMD", takeSequenceNum(), type, data);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public Byte[] GetTlvData(uint type)
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "GET_TLV-CMD", takeSequenceNum(), type);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<Byte[]>("DATA-FLD");
        }

        public Byte[] GetEventData()
        {
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EVENT-READ-CMD", takeSequenceNum());
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);

            return rcvFrame.GetBodyField<Byte[]>("DATA-FLD");
        }

        public void DiscardEventData(Boolean format)
        {
            // format becomes byte 1 or 0.
            Byte fmt = 0;
            if (format) fmt = 1;
            RtpFrame txmFrame = new RtpFrame(msgFormatLoader, "EVENT-DISCARD-CMD", takeSequenceNum(), fmt);
            RtpFrame rcvFrame = sendFrame(txmFrame, SyncTimeout);
            checkResultMsg(rcvFrame);
        }

        public SortedDictionary<string, UInt32> GetFsList(String directory)
        {
            // RESULT-FLD of the latest page. A value of 10 (0x0a, partial result in
            // getMessageForRtpResult) means more entries follow.
            Byte result = 0;
            Byte reload = 0;
            RtpFrame txmFrame, rxmFrame;
            SortedDictionary<string, UInt32> listing = new SortedDictionary<string, UInt32>();

            do
            {
                // The first request sends reload 0 and every later one sends 1, each with the same
                // directory.
                txmFrame = new RtpFrame(msgFormatLoader, "FS-LIST-CMD", takeSequenceNum(), reload, directory);
                reload = 1;
                // Each page waits 60000 ms.
                rxmFrame = sendFrame(txmFrame, 60000);
                checkResultMsg(rxmFrame);
                Byte[] response = rxmFrame.GetBodyField<Byte[]>("DATA-FLD");
                result = rxmFrame.GetBodyField<Byte>("RESULT-FLD");

                int ptrbefore = 0;
                int ptr = ptrbefore;

                // DATA-FLD holds records of a UTF-8 name, a zero byte and a 4-byte little-endian
                // size. For bytes 'a', 'b', 0, 0x10, 0, 0, 0 the entry is ab with size 16. Every
                // zero byte ends a name, and four more bytes must follow it, or indexing runs past
                // the array.
                while (ptr < response.Length)
                {
                    if (response[ptr] == 0)
                    {
                        string name = Encoding.UTF8.GetString(response, ptrbefore, ptr - ptrbefore);
                        uint size = (uint)(response[ptr + 1] + (response[ptr + 2] << 8) + (response[ptr + 3] << 16) + (response[ptr + 4] << 24));
                        // Add throws ArgumentException if a name repeats, even across pages.
                        // SortedDictionary returns the entries ordered by name.
                        listing.Add(name, size);
                        ptr += 5;
                        ptrbefore = ptr;
                    }
                    else
                    {
                        ptr++;
                    }
                }
            } while (result == 10);

            return listing;
        }

        public System.IO.Stream FsReadFile(string name)
        {
            byte[] readbytes;
            uint offset = 0;
            // Fixed request size. offset advances by this amount after every read, whatever length
            // DATA-FLD had.
            uint readblocksize = 4000;
            uint fileid = 0;
            byte result = 0;

            MemoryStream stream = new MemoryStream();
            RtpFrame txmFrame, rxmFrame;

            // The open uses the same FS-OPEN-CMD as FsWriteFile, with zeros where the write sends
            // the length and 2, and a name ending in a zero character.
            try
            {
                //open the file
                txmFrame = new RtpFrame(msgFormatLoader, "FS-OPEN-CMD", takeSequenceNum(), 0u, 0u, name + "\0");
                rxmFrame = sendFrame(txmFrame, 60000);
                checkResultMsg(rxmFrame);
                // ID-FLD names the open file in every later read and in the close.
                fileid = rxmFrame.GetBodyField<uint>("ID-FLD"); 
                //read the file
                do
                {
                    txmFrame = new RtpFrame(msgFormatLoader, "FS-READ-CMD", takeSequenceNum(), fileid, offset, readblocksize);
                    rxmFrame = sendFrame(txmFrame, 60000);
                    checkResultMsg(rxmFrame);
                    readbytes = rxmFrame.GetBodyField<Byte[]>("DATA-FLD");
                    // Reads continue while RESULT-FLD is 10. Since checkResultMsg lets only 0 and
                    // 10 through, a 0 ends the loop after its block has been appended.
                    result = rxmFrame.GetBodyField<Byte>("RESULT-FLD");
                    stream.Write(readbytes, 0, readbytes.Length);
                    offset += readblocksize;
                }
                while (result == 10);   //while there is more data available
            }
            catch (Exception e)
            {
                // Read failures are wrapped. The finally then sends FS-CLOSE-CMD, with fileid
                // still 0 if the open itself failed.
                throw new Exception("Error reading file", e);
            }
            finally
            {
                //close the file
                txmFrame = new RtpFrame(msgFormatLoader, "FS-CLOSE-CMD", takeSequenceNum(), fileid);
                // The close runs on success and on failure, and its own exceptions are not
                // wrapped.
                rxmFrame = sendFrame(txmFrame, 60000);
                checkResultMsg(rxmFrame);
            }

            // The MemoryStream is returned with Position at its end, so a caller must seek to 0
            // before reading it.
            return stream;
        }

        public void FsWriteFile(System.IO.Stream stream, string destination)
        {
            //large blocks are okay for Terminal1, for Nucleus products this size should be limited to approx 4k.
            int blockSize = 4000;
            // Reused for each full block; the final partial block gets its own smaller array.
            byte[] chunk = new byte[blockSize];
            int readsize = 0;
            RtpFrame txmFrame, rxmFrame;
            UInt32 fileid = 0;

            try
            {
                // A null stream sends nothing and returns without error.
                if (stream != null)
                {
                    //open the file for writing
                    txmFrame = new RtpFrame(msgFormatLoader, "FS-OPEN-CMD", takeSequenceNum(), (uint)stream.Length, 2u, destination + "\0");
                    // Opens with the stream's total length cast to uint and a 2 field. The stream
                    // must support Length and Position, so it has to be seekable.
                    rxmFrame = sendFrame(txmFrame, 60000);
                    checkResultMsg(rxmFrame);
                    fileid = rxmFrame.GetBodyField<uint>("ID-FLD");

                    //restart reading at the beginning of the file
                    stream.Position = 0;
                    //read a chunk, send it to the terminal in a message
                    //repeat as long as the response is positive
                    bool EOFblock = false;
                    UInt32 offset;
                    while (!EOFblock)
                    {
                        // The offset is the stream position before the read, so a 9000-byte stream
                        // goes out at offsets 0, 4000 and 8000, the last with 1000 bytes. A length
                        // that is an exact multiple of 4000 ends with an empty chunk at the end
                        // offset.
                        offset = (uint)stream.Position;
                        readsize = stream.Read(chunk, 0, blockSize);
                        if (readsize != blockSize)
                        {
                            //erase trailing bytes
                            byte[] smaller = new byte[readsize];
                            Array.Copy(chunk, 0, smaller, 0, readsize);
                            chunk = smaller;
                            EOFblock = true;
                        }
                        txmFrame = new RtpFrame(msgFormatLoader, "FS-WRITE-CMD", takeSequenceNum(), fileid, offset, chunk);
                        rxmFrame = sendFrame(txmFrame, 60000);
                        checkResultMsg(rxmFrame);       //throws exception if not acceptable
                    }

                    //after the complete file has been sent, tell the terminal to complete the task.
                    txmFrame = new RtpFrame(msgFormatLoader, "FS-CLOSE-CMD", takeSequenceNum(), fileid);
                    // The close is sent only after every chunk has succeeded. If a write throws,
                    // this method sends no close for the file id.
                    rxmFrame = sendFrame(txmFrame, 60000);
                    checkResultMsg(rxmFrame);       //throws exception if not acceptable
                }
            }
            catch (Exception e)
            {
                // All failures, including a failed open or close, surface wrapped in a plain
                // Exception.
                throw new Exception("Error occured sending file", e);
            }
        }

        public void FsDelete(string name)
        {
            RtpFrame txmFrame, rxmFrame;
            // The name is sent as a plain string here, while FsReadFile and FsWriteFile append a
            // zero character.
            txmFrame = new RtpFrame(msgFormatLoader, "FS-DELETE-CMD", takeSequenceNum(), name);
            rxmFrame = sendFrame(txmFrame, 60000);
            checkResultMsg(rxmFrame);
        }

        public void FsFormat()
        {
            RtpFrame txmFrame, rxmFrame;
            txmFrame = new RtpFrame(msgFormatLoader, "FS-FORMAT-CMD", takeSequenceNum());
            rxmFrame = sendFrame(txmFrame, 60000);
            checkResultMsg(rxmFrame);
        }

        public void FsReload(Byte index)
        {
            RtpFrame txmFrame, rxmFrame;
            txmFrame = new RtpFrame(msgFormatLoader, "FS-RELOAD-CMD", takeSequenceNum(), index);
            rxmFrame = sendFrame(txmFrame, 60000);
            checkResultMsg(rxmFrame);
        }

        public void LoadTest(Byte cmd, uint loop, uint delay, uint task, uint stack)
        {
            RtpFrame txmFrame, rxmFrame;
            // All five values go out in argument order, with a 60000 ms wait.
            txmFrame = new RtpFrame(msgFormatLoader, "LOAD-TEST-CMD", takeSequenceNum(), cmd, loop, delay, task, stack);
            rxmFrame = sendFrame(txmFrame, 60000);
            checkResultMsg(rxmFrame);
        }

        #endregion

        #region Frame Rx and Tx and handling (Internal)

        /// <summary>
        /// Entry point for every incoming frame, called on whatever thread delivers frames from the
        /// connection. EVENT frames are dispatched by message name to handler callbacks, and any
        /// other frame is treated as a reply and matched to its pending listener. An EVENT whose
        /// name matches no branch is dropped without notice.
        /// </summary>
        internal void OnFrameReceived(RtpFrame frame)
        {

            RtpCompletionListener func = null;

            //Handle Events from the terminal directly
            if (frame.RtpHeader.FrameType == MsgType.EVENT)
            {
                if (frame.RtpHeader.Definition.Name.Equals("SCAN-CARD-EVT2"))
                {
                    // RESULT-FLD 11 is reported as Timeout and 0 as an activated card; any other
                    // code is only traced.
                    byte result = frame.GetBodyField<byte>("RESULT-FLD");
                    //Timeout
                    if (result == 11)
                    {
                        this.handler.fireFieldEvent(this, FieldEventType.Timeout, NfcCardType.None, null);
                    }
                    //Card found
                    else if (result == 0)
                    {
                        // This event's card byte uses the table in getNfcCardTypeForOrdinalPN532,
                        // and an unknown code throws OperationProtocolException out of
                        // OnFrameReceived. No card info is parsed, so null is passed.
                        NfcCardType cardType = getNfcCardTypeForOrdinalPN532(frame.GetBodyField<byte>("CARD-FLD"));

                        this.handler.fireFieldEvent(this, FieldEventType.Activated, cardType, null);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Recieved SCAN-CARD-EVT2 with unexpected reuslt code " + result);
                    }
                }
                else if (frame.RtpHeader.Definition.Name.Equals("SCAN-CARD-EVT"))
                {
                    Debug.WriteLine("Scan Card Event");

                    // This lookup sits outside the try below, so an unknown card code throws out
                    // of OnFrameReceived instead of producing an event with null info.
                    NfcCardType cardType = getNfcCardTypeForOrdinal(frame.GetBodyField<byte>("CARD-FLD"));

                    NfcCardInfo cardInfo = null;

                    // CARD-INFO-FLD uses length-prefixed fields, unlike the fixed areas in
                    // GetTypeACardInfo. Type A is SAK, RATS flag, 2 ATQ bytes, UID length and UID,
                    // then ATS length and ATS. Type B is ATT, PUPI length and PUPI, then app-data
                    // length and app data. A UID length of 4 reads exactly 4 UID bytes.
                    try
                    {
                        BinaryReader reader = new BinaryReader(new MemoryStream(frame.GetBodyField<byte[]>("CARD-INFO-FLD")));
                        switch (cardType)
                        {
                            case NfcCardType.Iso14443A:
                            case NfcCardType.Mifare:
                                byte sak = reader.ReadByte();
                                bool hasRats = reader.ReadBoolean();
                                byte[] atq = new byte[2];
                                reader.Read(atq, 0, 2);
                                byte uidLength = reader.ReadByte();
                                byte[] uid = new byte[uidLength];
                                reader.Read(uid, 0, uidLength);
                                byte atsLength = reader.ReadByte();
                                byte[] ats = new byte[atsLength];
                                reader.Read(ats, 0, atsLength);
                                cardInfo = new NfcTypeACardInfo(cardType, sak, atq, uid, ats, hasRats);
                                break;
                            case NfcCardType.Iso14443B:
                                byte att = reader.ReadByte();
                                byte pupiLength = reader.ReadByte();
                                byte[] pupi = new byte[pupiLength];
                                reader.Read(pupi, 0, pupiLength);
                                byte appDataLength = reader.ReadByte();
                                byte[] appData = new byte[appDataLength];
                                reader.Read(appData, 0, appDataLength);
                                cardInfo = new NfcTypeBCardInfo(NfcCardType.Iso14443B, att, pupi, appData);
                                break;
                            default:
                                // Other card types land in the catch below and are reported with
                                // null card info.
                                throw new NotSupportedException("Card types other than Mifare, Type A or Type B are not supported.");
                        }
                    }
                    catch (Exception)
                    {
                        // A parse failure is only traced; the Activated event still fires with
                        // cardInfo null.
                        Trace.WriteLine("Cannot parse card info from event structure. Terminal does not support this!.");
                    }


                    this.handler.fireFieldEvent(this, FieldEventType.Activated, cardType, cardInfo);

                }
                else if (frame.RtpHeader.Definition.Name.Equals("HEART-BEAT-EVT"))
                {
                    Debug.WriteLine("Heart Beat Event");
                    // Each heartbeat refreshes SerialNumber before handlers are told.
                    this.serialNumber = frame.GetBodyField<string>("SERIAL-FLD");
                    this.handler.fireHeartBeatEvent(this);
                }
                else if (frame.RtpHeader.Definition.Name.Equals("SHOW-MENU-EVT"))
                {
                    Debug.WriteLine("Menu Press Event");
                    this.handler.fireMenuEvent(this, frame.GetBodyField<byte>("MENU-ID-FLD"), frame.GetBodyField<byte>("MENU-ENTRY-FLD"));
                }
                else if (frame.RtpHeader.Definition.Name.Equals("KEY-EVENT-EVT"))
                {
                    Debug.WriteLine("Key Press Event");
                    // Only presses (PRESSED-FLD 1) are forwarded and releases are ignored. An
                    // unknown key code throws from convertOrdinalToKey.
                    if (frame.GetBodyField<byte>("PRESSED-FLD") == (byte)1)
                    {
                        this.handler.fireKeyEvent(this, convertOrdinalToKey(frame.GetBodyField<byte>("KEY-FLD")));
                    }
                }
                else if (frame.RtpHeader.Definition.Name.Equals("EMV-TRANSACTION-EVT"))
                {
                    Debug.WriteLine("EMV transaction response.");
                    Byte[] tlv = null;
                    // TLV-FLD is optional: if it cannot be read the event carries null. An unknown
                    // RESULT-FLD still throws from convertOrdinalToEmvTxnStatus.
                    try { tlv = frame.GetBodyField<Byte[]>("TLV-FLD"); }
                    catch (Exception) { tlv = null;  }
                    this.handler.fireEmvEvent(this, convertOrdinalToEmvTxnStatus(frame.GetBodyField<Byte>("RESULT-FLD")), tlv);
                }
                else if (frame.RtpHeader.Definition.Name.Equals("EMV-ICR-TRANSACTION-EVT"))
                {
                    Debug.WriteLine("EMV ICR transaction response.");
                    Byte[] tlv = null;
                    try { tlv = frame.GetBodyField<Byte[]>("TLV-FLD"); }
                    catch (Exception) { tlv = null; }
                    // Same null-on-missing TLV handling and status mapping as EMV-TRANSACTION-EVT.
                    this.handler.fireEmvIcrEvent(this, convertOrdinalToEmvTxnStatus(frame.GetBodyField<Byte>("RESULT-FLD")), tlv);
                }
                else if (frame.RtpHeader.Definition.Name.Equals("EMV-ICR-ONLINE-EVT"))
                {
                    Debug.WriteLine("EMV ICR online transaction response.");
                    Byte[] tlv = null;
                    try { tlv = frame.GetBodyField<Byte[]>("TLV-FLD"); }
                    catch (Exception) { tlv = null; }
                    // This event carries only the TLV, with no result code.
                    this.handler.fireEmvIcrOnlineEvent(this, tlv);
                }
                else if (frame.RtpHeader.Definition.Name.Equals("EMV-DTE-TRANSACTION-EVT"))
                {
                    Debug.WriteLine("EMV dte transaction response.");
                    Byte[] tlv = null;
                    try { tlv = frame.GetBodyField<Byte[]>("TLV-FLD"); }
                    catch (Exception) { tlv = null; }
                    // The DTE event passes RESULT-FLD as the raw byte, without the status mapping
                    // the other EMV events use.
                    this.handler.fireEmvDteEvent(this, frame.GetBodyField<Byte>("RESULT-FLD"), tlv);
                }
                else if (frame.RtpHeader.Definition.Name.Equals("PAYMENT-EVT"))
                {
                    Debug.WriteLine("Payment event");
                    // STATUS-FLD goes through convertOrdinalToPayStatus, and unknown codes throw.
                    this.handler.firePayEvent(this, convertOrdinalToPayStatus(frame.GetBodyField<byte>("STATUS-FLD")));
                }

                else if (frame.RtpHeader.Definition.Name.Equals("FINGER-CAPTURE-EVT"))
                {
                    Debug.WriteLine("Finger print event");
                    //If we have a valid finger print then we need to load the PTBIR
                    FingerPTBIR fingerTemplate = null;
                    // A template is parsed only when STATUS-FLD is 0. Otherwise null is passed
                    // along with the result and status.
                    if (frame.GetBodyField<int>("STATUS-FLD") == 0)
                    {

                        // The template starts with a 16-byte little-endian header: bdbLength (4),
                        // version, purpose, width (2), height (2), hAngle, pAngle and quality (4).
                        BinaryReader reader = new BinaryReader(new MemoryStream(frame.GetBodyField<byte[]>("TEMPLATE-FLD")));

                        int bdbLength = reader.ReadInt32();
                        byte version = reader.ReadByte();
                        byte purpose = reader.ReadByte();
                        short width = reader.ReadInt16();
                        short height = reader.ReadInt16();
                        sbyte hAngle = reader.ReadSByte();
                        byte pAngle = reader.ReadByte();
                        int quality = reader.ReadInt32();

                        byte[] iso = null;

                        // Bytes past the header are the ISO data, capped at what the stream still
                        // holds: bdbLength 300 with 200 bytes left reads 200. A bdbLength of 16 or
                        // less leaves iso null.
                        if (bdbLength > 16)
                        {
                            int isoLength = (int)Math.Min((long)bdbLength - 16, reader.BaseStream.Length - reader.BaseStream.Position);
                            iso = reader.ReadBytes(isoLength);
                        }

                        fingerTemplate = new FingerPTBIR(
                            bdbLength,
                            version,
                            purpose,
                            width,
                            height,
                            hAngle,
                            pAngle,
                            quality,
                            iso
                            );
                    }


                    this.handler.fireFingerEvent(this,
                        frame.GetBodyField<byte>("RESULT-FLD"),
                        frame.GetBodyField<int>("STATUS-FLD"),
                        fingerTemplate);

                }

            }
            else
            {
                //This is a response
                if (this.delegateMap.TryRemove((int)(frame.RtpHeader.SequenceNum), out func))
                {
                    // The listener runs on the thread that delivers frames. Because TryRemove
                    // comes first, each listener runs at most once. A response that comes after
                    // its command timed out finds no entry.
                    func(this, frame);
                }
                else
                {
                    // A reply with no pending listener is only written to Debug output.
                    Debug.WriteLine("Message received but it is not handled: " + frame.ToString(), "Rtp-Terminal");
                }
            }
        }

        /// <summary>
        /// Accepts result codes 0 (OK) and 0x0a (partial result). Any other code throws
        /// OperationTerminalException carrying the code and its text from getMessageForRtpResult.
        /// </summary>
        private void checkResultMsg(RtpFrame msg)
        {
            byte resultCode = msg.GetBodyField<byte>("RESULT-FLD");
            if (resultCode != 0 && resultCode != 0x0a)
            {
                throw new OperationTerminalException("Terminal Msg : " + getMessageForRtpResult(resultCode), resultCode);
            }
        }

        /// <summary>
        /// Registers before sending, so a reply that arrives at once finds its listener. If the key
        /// is already present, TryAdd returns false, the new listener is not stored, and the frame
        /// is still sent.
        /// </summary>
        private void sendFrame(RtpFrame cmdFrame, RtpCompletionListener completionDelegate)
        {
            delegateMap.TryAdd((int)(cmdFrame.RtpHeader.SequenceNum), completionDelegate);
            handler.SendMessage(token, cmdFrame);
        }

        /// <summary>
        /// Blocking send: the listener stores the reply and signals a one-count CountdownEvent, and
        /// the caller waits up to millis for it. On success the stored reply frame is returned.
        /// </summary>
        private RtpFrame sendFrame(RtpFrame frame, int millis)
        {
            CountdownEvent waitEvent = new CountdownEvent(1);
            RtpFrame result = null;

            RtpCompletionListener listener = delegate(ITerminal terminal_a, RtpFrame responseFrame_a)
            {
                result = responseFrame_a;
                waitEvent.Signal();
            };

            sendFrame(frame, listener);

            // On timeout the listener is taken out of delegateMap, unless a late response has
            // already removed it, so its key does not block the same number once the counter wraps.
            if (!waitEvent.Wait(millis))
            {
                // Removes the entry only if it still holds this exact listener, so a newer command
                // that reused the same number keeps its entry.
                delegateMap.TryRemove(new KeyValuePair<int, RtpCompletionListener>(frame.RtpHeader.SequenceNum, listener));
                // The frame has already gone out, so the terminal may still act on a command whose
                // caller saw this timeout.
                throw new OperationTimeoutException("Timeout while waiting for response.");
            }

            return result;

        }

        #endregion

        #region Util Methods

        private byte takeSequenceNum()
        {
            // Interlocked.Increment returns the new value, so subtracting 1 gives the number this
            // caller reserved, and the cast keeps the low 8 bits. When the counter stands at 255
            // the call returns 255, and the next call returns 0.
            return (byte)(Interlocked.Increment(ref nextSequenceNum) - 1);
        }

        /// <summary>
        /// Text for each result code, used by checkResultMsg. Codes above 0x1E get the default
        /// text.
        /// </summary>
        private string getMessageForRtpResult(byte code)
        {
            switch (code)
            {
                case 0: return "Command OK";
                case 1: return "Command not OK";
                case 2: return "Command encrypted with incorrect key";
                case 3: return "Command not known";
                case 4: return "Command parameter error";
                case 5: return "Command CRC32 error";
                case 6: return "Expected command but received message";
                case 7: return "Invalid length";
                case 8: return "Application id not known";
                case 9: return "Sub-command not available";
                case 0x0a: return "Command failed to complete. Partial result returned";
                case 0x0b: return "Command timeout";
                case 0x0c: return "Terminal is not in correct state for command.";
                case 0x0d: return "Command specific failure";
                case 0x0e: return "NFC Card invalid";
                case 0x0f: return "Command was canceled";
                case 0x10: return "Invalid amount of money entered";
                case 0x11: return "Scanning...";
                case 0x12: return "No valid SAM placed for current payment scheme";
                case 0x13: return "Card found";
                case 0x14: return "No valid tag found";
                case 0x15: return "Start transaction";
                case 0x16: return "Payment success";
                case 0x17: return "Payment buffered";
                case 0x18: return "Payment failed";
                case 0x19: return "Balance failed";
                case 0x1A: return "Balance succeeded";
                case 0x1B: return "Failed to authenticate card";
                case 0x1C: return "Transaction is pending";
                case 0x1D: return "Menu callback triggered";
                case 0x1E: return "Hash failed";
                default: return "Unknown error code";
            }

        }

        /// <summary>
        /// The wire values are not consecutive: 0, 1, 3 and 5. An undefined enum value throws
        /// ArgumentException.
        /// </summary>
        private byte getOrdinalForSamVoltage(SamSlotVoltage voltage)
        {
            switch (voltage)
            {
                case SamSlotVoltage.Iso: return 0;
                case SamSlotVoltage.Fixed_1v8: return 1;
                case SamSlotVoltage.Fixed_3v: return 3;
                case SamSlotVoltage.Fixed_5v: return 5;
                default: throw new ArgumentException("Unknown value for voltage : " + voltage);
            }
        }

        /// <summary>
        /// Customer is 0 and Retailer 1; any other value throws before a frame is built.
        /// </summary>
        private byte getOrdinalForDisplay(Display display)
        {
            switch (display)
            {
                case Display.Customer: return 0;
                case Display.Retailer: return 1;
                default: throw new ArgumentException("Unknown value for display : " + display);
            }
        }

        /// <summary>
        /// The same 0/1 mapping as getOrdinalForDisplay, for the antenna used by TestNFC.
        /// </summary>
        private byte getOrdinalForAntenna(Antenna antenna)
        {
            switch (antenna)
            {
                case Antenna.Customer: return 0;
                case Antenna.Retailer: return 1;
                default: throw new ArgumentException("Unknown value for antenna : " + antenna);
            }
        }

        private byte getOrdinalForIcrOnlineResult(EmvIcrOnlineResult result)
        {
            switch (result)
            {
                case EmvIcrOnlineResult.Approved: return 1;
                case EmvIcrOnlineResult.Declined: return 2;
                default: throw new ArgumentException("Unknown value for display : " + result);
            }
        }

        /// <summary>
        /// Codes 1 to 4 and 6 to 9 are mapped; 0, 5 and anything above 9 throw
        /// OperationProtocolException.
        /// </summary>
        private NfcCardType getNfcCardTypeForOrdinal(byte code)
        {
            switch (code)
            {
                case 1: return NfcCardType.Iso14443A;
                case 2: return NfcCardType.Iso14443B;
                case 3: return NfcCardType.Felica;
                case 4: return NfcCardType.Iso15693;
                case 6: return NfcCardType.I18000P3M3;
                case 7: return NfcCardType.I18092MPI;
                case 8: return NfcCardType.I18092MPT;
                case 9: return NfcCardType.Mifare;
                default: throw new OperationProtocolException("Unknown ordinal " + code + " for NFC card type.");
            }
        }

        /// <summary>
        /// A different code table from getNfcCardTypeForOrdinal, used only for SCAN-CARD-EVT2. Both
        /// 0x11 and 0x12 map to Felica.
        /// </summary>
        private NfcCardType getNfcCardTypeForOrdinalPN532(byte code)
        {
            switch (code)
            {
                case 0x20: return NfcCardType.Iso14443A;
                case 0x23: return NfcCardType.Iso14443B;
                case 0x11: return NfcCardType.Felica;
                case 0x12: return NfcCardType.Felica;
                case 0x10: return NfcCardType.Mifare;
                default: throw new OperationProtocolException("Unknown ordinal " + code + " for NFC card type.");
            }
        }

        /// <summary>
        /// Status values share codes with the result table in getMessageForRtpResult: 0x0f is the
        /// cancel code in both, and 0x0a the partial one.
        /// </summary>
        private EmvTxnStatusType convertOrdinalToEmvTxnStatus(byte status)
        {
            switch (status)
            {
                case 0x00: return EmvTxnStatusType.Approved;
                case 0x01: return EmvTxnStatusType.Error;
                case 0x0a: return EmvTxnStatusType.Partial;
                case 0x0e: return EmvTxnStatusType.InvalidCard;
                case 0x0f: return EmvTxnStatusType.Canceled;
                case 0x14: return EmvTxnStatusType.NoCard;
                case 0x15: return EmvTxnStatusType.CardRead;
                case 0x18: return EmvTxnStatusType.Declined;
                default: throw new OperationProtocolException("Unknown ordinal " + status + " for Emv Txn Status.");
            }
        }

        /// <summary>
        /// Codes 0x00 to 0x09 are the digits in order, and 0x0A to 0x12 the other keys; anything
        /// else throws OperationProtocolException.
        /// </summary>
        private TerminalButton convertOrdinalToKey(byte key)
        {
            switch (key)
            {
                case 0x00: return TerminalButton.Num_0;
                case 0x01: return TerminalButton.Num_1;
                case 0x02: return TerminalButton.Num_2;
                case 0x03: return TerminalButton.Num_3;
                case 0x04: return TerminalButton.Num_4;
                case 0x05: return TerminalButton.Num_5;
                case 0x06: return TerminalButton.Num_6;
                case 0x07: return TerminalButton.Num_7;
                case 0x08: return TerminalButton.Num_8;
                case 0x09: return TerminalButton.Num_9;
                case 0x0A: return TerminalButton.Comma;
                case 0x0B: return TerminalButton.Fn1;
                case 0x0C: return TerminalButton.Fn2;
                case 0x0D: return TerminalButton.Fn3;
                case 0x0E: return TerminalButton.Cancel;
                case 0x0F: return TerminalButton.Stop;
                case 0x10: return TerminalButton.Menu;
                case 0x11: return TerminalButton.Help;
                case 0x12: return TerminalButton.Ok;
                default: throw new OperationProtocolException("Invalid key id " + key);
            }
        }

        /// <summary>
        /// Both 0x00 and 0x16 map to PaymentSuccess, and unknown codes throw
        /// OperationProtocolException.
        /// </summary>
        private PaymentStatusType convertOrdinalToPayStatus(byte key)
        {
            switch (key)
            {
                case 0x00: return PaymentStatusType.PaymentSuccess;
                case 0x11: return PaymentStatusType.ScanCard;
                case 0x13: return PaymentStatusType.CardFound;
                case 0x15: return PaymentStatusType.Transaction;
                case 0x16: return PaymentStatusType.PaymentSuccess;
                case 0x1A: return PaymentStatusType.BalanceSuccess;
                case 0x17: return PaymentStatusType.Buffered;
                case 0x0C: return PaymentStatusType.InvalidState;
                case 0x12: return PaymentStatusType.MissingSam;
                case 0x0E: return PaymentStatusType.InvalidCard;
                case 0x14: return PaymentStatusType.NoCard;
                case 0x0F: return PaymentStatusType.Cancelled;
                case 0x18: return PaymentStatusType.PaymentFailed;
                case 0x19: return PaymentStatusType.BalanceFailed;
                default: throw new OperationProtocolException("Invalid key id " + key);
            }
        }
        #endregion
    }
}
