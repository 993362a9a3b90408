/*
 * Drives a reader over a 115200-baud serial port with a framed binary protocol: DoCmdSend wraps
 * each command with length and checksum bytes, GetResponse reads the reply into the static buffer
 * bIn, and ParseVersion or ParseRfid pick fields out of it before the next read overwrites it. Run
 * calls Init, which asks for the version and then sends three setup commands, and then ReadLoop
 * polls for a card forever, queuing each id in the event list and lock handed in by NfcRfidReader.
 * _errorCount tracks health: bad replies raise it, GetVersion clears it, and above 10 the loop
 * runs Init again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public class PN532Rfid
    {
        protected static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Static like bIn, so a new instance replaces the port for every instance.
        /// </summary>
        private static SerialPort _serialPort;
        /// <summary>
        /// Expected at index 5 of a reply frame; ParseRfid rejects frames without it.
        /// </summary>
        private static byte TFI_RX = 0xD5;

        private object _eventsLock;
        private int _errorCount;
        private List<InternalEvent> _events;
        private bool _reverseBytes;
        private static byte[] bIn = new byte[1000];

        /// <summary>
        /// Opens the port right away; if Open fails, the exception goes to the caller and no object
        /// is created.
        /// </summary>
        public PN532Rfid(string port, List<InternalEvent> events, object eventsLock, bool reverseBytes)
        {
            _reverseBytes = reverseBytes;
            _events = events;
            _eventsLock = eventsLock;
            int baudrate = 115200;
            _serialPort = new SerialPort(port, baudrate);
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
            _serialPort.Open();
        }

        /// <summary>
        /// ReadLoop does not return, and an exception from the first Init is logged and ends the
        /// thread.
        /// </summary>
        public void Run()
        {
            try
            {
                Init();
                ReadLoop();
                _serialPort.Close();
            }
            catch (Exception e)
            {
                _log.Error("Rfid  error: " + e.Message);
            }
        }

        public void Init()
        {
            _errorCount = 0;
            GetVersion(true);
            // Each setup step runs only while no error has been counted; a failure before the last
            // step sets _errorCount to 20, so ReadLoop's first check above 10 runs Init again.
            if (_errorCount == 0)
                RfFieldOn();
            if (_errorCount == 0)
                SetPassiveActivationRetries();
            if (_errorCount == 0)
                NormalModeSelect();
            else
            {
                _errorCount = 20;
            }
        }

        public void ReadLoop()
        {
            while (true)
            {
                try
                {
                    ReadRfid();
                    int n = GetResponse();
                    // A 6-byte reply carries no card id, so the loop waits 700 ms before asking
                    // again; shorter replies, including a timeout returning 0, count as errors.
                    if (n == 6)
                    {
                        Thread.Sleep(700);
                    }
                    else if (n > 6)
                    {
                        string tag = ParseRfid(n);
                        if (tag.Length > 0)
                        {
                            lock (_eventsLock)
                            {
                                _events.Add(
                                    new RfidCardSwipedInternalEvent(new(NfcRfidReader.ReverseHexBytes(tag, _reverseBytes))));
                            }

                            // The 3.5 s pause keeps a card held in the field from being queued on
                            // every cycle; if it is still there after the pause, it is queued
                            // again.
                            Thread.Sleep(3500);
                        }
                    }
                    else
                    {
                        _errorCount++;
                    }


                    if (_errorCount > 10)
                    {
                        // GetVersion inside Init resets _errorCount to 0 on each attempt, which
                        // ends this retry unless Init fails again.
                        Init();
                    }
                }
                catch
                {
                    _errorCount++;
                }
            }
        }

        public string ParseRfid(int n)
        {
            byte[] b = bIn;
            string result = "";
            // When byte 3 is 0 the reply begins with a separate 6-byte frame; it is skipped by
            // copying the rest into b and reducing n by 6.
            if (bIn[3] == 0)
            {
                n -= 6;
                b = new byte[n];
                Array.Copy(bIn, 6, b, 0, n);
            }

            // The frame must have 0x00 0xFF at indexes 1 and 2, TFI_RX at index 5, and a length
            // byte at index 3 that plus 4 does not exceed n.
            if ((b[3] + 4 > n) || (b[1] != 0) || (b[2] != 0xff) || (b[5] != TFI_RX))
            {
                _errorCount++;
                return result;
            }

            // The id length is at index 12 and the id bytes follow from index 13, each written as
            // two upper-case hex digits: length 4 with bytes 0x04 0xA2 0x1B 0xFF gives "04A21BFF".
            int nbull14443B_uid = b[12];
            int pidx = 13;
            for (int j = pidx; j < (pidx + nbull14443B_uid); j++)
            {
                result += b[j].ToString("X2");
            }

            return result;
        }

        public string GetVersion(bool wait)
        {
            byte[] val = {2}; // Request for version
            string reader = "";
            int retryCount = 5;
            try
            {
                for (int i = 0; i < retryCount; i++)
                {
                    // Each attempt starts from zero errors, so only a reply that GetResponse
                    // accepted is parsed; an exception in any attempt ends the retries with an
                    // empty result.
                    _errorCount = 0;
                    DoCmdSend(val);
                    int n = GetResponse();
                    if (_errorCount <= 0)
                    {
                        reader = ParseVersion(n);
                        if (reader != "")
                            break;
                    }
                }
            }
            catch
            {
                reader = "";
            }

            // With wait set, a failed query pauses 2 s, which slows repeated Init calls from
            // ReadLoop.
            if (wait && reader == "")
                Thread.Sleep(2000);
            return reader;
        }

        public void SetPassiveActivationRetries()
        {
            byte infinite = 0xff;
            byte[] activationRetriesCmd = {0x32, 0x05, 0xff, infinite};
            DoCmdSend(activationRetriesCmd);
            // The reply is read only so GetResponse can count a missing or malformed answer into
            // _errorCount; its content is not checked.
            GetResponse();
        }

        public void RfFieldOn()
        {
            byte[] rfon = {0x32, 0x01, 0x01};
            DoCmdSend(rfon);
            GetResponse();
        }

        public void NormalModeSelect()
        {
            byte[] normalmode = {0x14, 0x01, 0x14, 0x01};
            DoCmdSend(normalmode);
            GetResponse();
        }

        public void ReadRfid()
        {
            // Only sends; ReadLoop reads the reply right after.
            byte[] readout14443B = {0x4A, 0x01, 0x00};
            DoCmdSend(readout14443B);
        }

        /// <summary>
        /// Index 0 is 0x55 and indexes 1 to 5 stay zero, then come 0x00 0xFF, the length (command
        /// bytes plus one for the frame id), a length check byte, the frame id 0xD4, the command
        /// and a data check byte. For command {2}: length 2, check byte 0xFE (2 + 0xFE wraps to 0),
        /// data check (0xFE - 0xD4) &amp; 0xFF = 0x2A, so 0xD4 + 0x02 + 0x2A wraps to 0; 13 bytes
        /// go out. The 100-byte buffer fits commands up to 88 bytes.
        /// </summary>
        public void DoCmdSend(byte[] cmd)
        {
            var cmdlength = (uint) cmd.Length;
            int headerlength = 6;
            byte[] outbuff = new byte[100];
            int i = headerlength;

            outbuff[0] = 0x55; //Preamble
            outbuff[i++] = 0x00; //   Start of Packet Code
            outbuff[i++] = 0xff; //
            byte len = (byte) (((cmdlength + 1) & 0xff));
            outbuff[i++] = len; //   Packet Length
            byte TFI_TX = 0xD4; // Frame Identifier
            byte flags = 0;
            outbuff[i++] = (byte) -((flags + len) & 0xff); //   Sum of Lengt T+L = 256
            outbuff[i++] = TFI_TX; //  Frame Identifier
            for (int c = 0; c < cmdlength; c++)
            {
                outbuff[i++] = cmd[c];
            }

            byte cmdsum = Checksum(cmd);
            outbuff[i++] = (byte) ((cmdsum - TFI_TX) & 0xff); // Checksum (TFI + Data Ck)
            // Stale input is dropped so the following GetResponse sees only this command's reply,
            // and the 100 ms sleep gives the device time to answer before that read.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            _serialPort.Write(outbuff, 0, i);
            Thread.Sleep(100);
        }

        public string ParseVersion(int n)
        {
            byte[] b = bIn;
            int offs;
            // A reply starting with the extra 6-byte frame puts the version fields at offset 11,
            // otherwise at 5; bytes 0x32, 1, 6, 7 at offs+2 to offs+5 give "PN532 1.6.7", and any
            // other byte at offs+2 leaves the model empty.
            if ((b[2] == 0xff) && (b[3] == 0))
                offs = 6 + 5;
            else
                offs = 5;
            if (n < (offs + 5))
            {
                return "";
            }

            string model = "";
            if (b[offs + 2] == 0x32)
                model = "PN532";

            return $"{model} {b[offs + 3]}.{b[offs + 4]}.{b[offs + 5]}";
        }

        public int GetResponse()
        {
            try
            {
                // One Read returns whatever bytes have arrived, up to 1000; a reply shorter than 3
                // bytes or without 0xFF at index 2 counts an error but its length is still
                // returned, and a timeout returns 0 without counting.
                int n = _serialPort.Read(bIn, 0, 1000);
                if ((n < 3) || (bIn[2] != 0xff))
                {
                    _errorCount++;
                }

                return n;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the two's-complement negation of the byte sum, so the sum plus the result wraps
        /// to 0: {0x4A, 0x01, 0x00} sums to 0x4B and gives 0xB5.
        /// </summary>
        public static byte Checksum(byte[] d)
        {
            byte sum = 0;
            foreach (byte c in d)
            {
                sum = (byte) (sum - c);
            }

            return sum;
        }
    }
}
