/*
 * Finds out which of three serial card reader types answers on the board's serial port, starts a
 * background loop that polls it, and turns each newly seen card id into an
 * RfidCardSwipedInternalEvent in _events, which PollEvent hands out oldest first. The constructor
 * tries DiscoverElatec, then DiscoverPN532, then DiscoverElatec4, and stops at the first that gets
 * a version reply; the winning probe leaves its port open for the loop it starts. PN532Rfid
 * receives _events and _eventsLock, so its thread and the loops here add to one queue under one
 * lock. Ids pass through ReverseHexBytes, which reorders them only when the SwapRfidBytes setting
 * is on. When a marker file exists, ids can also be fed through a named pipe, and Dispose stops
 * only that pipe loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class NfcRfidReader : INfcRfidReader
    {
        protected static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Static, so each probe replaces the port for the whole class; the Elatec loops and
        /// CheckResponse use whichever port the successful probe opened.
        /// </summary>
        private static SerialPort _serialPort;
        private readonly object _eventsLock = new object();
        /// <summary>
        /// Pending events, oldest first; every add and every removal in PollEvent happens under
        /// _eventsLock, including adds made by PN532Rfid on its own thread.
        /// </summary>
        private readonly List<InternalEvent> _events = new List<InternalEvent>();
        /// <summary>
        /// Last card id seen by the Elatec loops, empty when no card was read; each loop compares
        /// it with the previous pass so a card left on the reader raises one event rather than one
        /// per poll.
        /// </summary>
        private string _tag;
        /// <summary>
        /// DiscoverPN532 stores its result here even when it is empty; the Elatec probes store only
        /// a found version.
        /// </summary>
        public string fwVersion;
        private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
        /// <summary>
        /// True when the simulation marker file exists; besides starting the pipe reader, it makes
        /// both Elatec loops forget the current card every 60 s so a card kept on the reader fires
        /// again.
        /// </summary>
        private bool _simulation;
        private bool _reverseBytes;
        /// <summary>
        /// Default serial device; the constructor switches it for the CTDC model before any probe
        /// runs.
        /// </summary>
        private string _port = "/dev/ttyO3";

        public NfcRfidReader()
        {
            _reverseBytes = ChargePointSettingsProvider.Settings.Authorization.SwapRfidBytes;
            if (ChargePointModelProvider.Model == ChargePointModel.CTDC)
                _port = "/dev/ttyO2";

            try
            {
                // Each probe runs only when the previous one found nothing; an exception that
                // escapes a probe, such as PN532Rfid failing to open the port, lands in the catch
                // below and skips the remaining probes.
                if (!DiscoverElatec())
                    if (!DiscoverPN532())
                        if (!DiscoverElatec4())
                            _log.Warn("No Rfid reader was initialized.");
            }
            catch (Exception e)
            {
                _log.Error(e, "Error during rfid initialization");
            }


            // Checked after the probes, so simulated ids can be fed whether or not a real reader
            // was found.
            if (File.Exists("/data/state/zenvibex/Simulation"))
            {
                _simulation = true;
                // Not awaited; the task runs until Dispose cancels _cancellationSource.
                Task.Run(SimulationViaPipe);
            }
        }

        // Currently only used for simulation
        private async Task SimulationViaPipe()
        {
            if (!File.Exists("/run/app/zenvibex/rfidTest"))
                Process.Start("mkfifo", "-m 0666 /run/app/zenvibex/rfidTest")?.WaitForExit();
            var buf = new byte[100];
            await using var fs = new FileStream("/run/app/zenvibex/rfidTest", FileMode.Open, FileAccess.Read);
            while (!_cancellationSource.IsCancellationRequested)
            {
                var bytesRead = await fs.ReadAsync(buf, 0, 100, _cancellationSource.Token);
                if (bytesRead != 0)
                {
                    // One read becomes one id: writing "A1B2C3\n" to the pipe gives "A1B2C3",
                    // queued as "C3B2A1" when _reverseBytes is set; at most 100 bytes are taken
                    // per read.
                    var id = Encoding.ASCII.GetString(buf, 0, bytesRead).TrimEnd('\n');
                    lock (_eventsLock)
                        _events.Add(
                            new RfidCardSwipedInternalEvent(new IdTag(ReverseHexBytes(id, _reverseBytes))));
                    _log.Debug("Simulating rfid tag: " + id);
                }
            }
        }

        public bool DiscoverPN532()
        {
            var pn532Rfid = new PN532Rfid(_port, _events, _eventsLock, _reverseBytes);

            // GetVersion(false) retries up to five times and returns an empty string when no valid
            // reply came, without the 2 s pause used during re-initialisation.
            fwVersion = pn532Rfid.GetVersion(false);
            if (fwVersion != "")
            {
                _log.Debug("Discovered PN532 rfid, version: " + fwVersion);
                // From here the PN532Rfid object does the polling; its Run loop adds events to the
                // list passed in above.
                ThreadCreatorProvider.GetThreadCreator().StartBackgroundThread("NfcRfidReaderThread", pn532Rfid.Run);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a reply only when it is longer than 5 bytes and ends with 0x0D; the bytes from
        /// index 4 up to that last byte are hex text, each pair of digits becoming one character,
        /// and the decoded text must start with the literal checked below. With length 13, ver
        /// holds bytes 4 to 11. An odd count of digits or a non-hex digit throws, which the
        /// caller's retry loop swallows.
        /// </summary>
        private string Elatec4Version(byte[] data, int length)
        {
            if (length > 5)
            {
                var ver = new byte[length - 5];
                if (data[length - 1] != 0xd)
                {
                    return "";
                }
                Buffer.BlockCopy(data, 4, ver, 0, ver.Length);
                var verStr = Encoding.ASCII.GetString(ver);
                // More than five hex digits means at least three decoded characters; "41424344"
                // becomes "ABCD".
                if (verStr.Length > 5)
                {
                    var fwv = new byte[verStr.Length / 2];
                    int i = 0;

                    for (int k = 0; k < verStr.Length; k += 2)
                    {
                        fwv[i] = byte.Parse(verStr.Substring(k, 2), System.Globalization.NumberStyles.HexNumber);
                        i++;
                    }

                    var fw = Encoding.ASCII.GetString(fwv);
                    if (fw.StartsWith("TWN4"))
                        return fw;
                }
            }
            return "";
        }

        public bool DiscoverElatec4()
        {
            try
            {
                _serialPort = new SerialPort(_port, 9600);
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteTimeout = 500;
                _serialPort.Open();
                var version = "";
                byte[] buffer = new byte[255];
                // Up to five attempts, each sending the version request, waiting 300 ms and taking
                // whatever one Read returns; a reply must exceed 12 bytes and pass Elatec4Version,
                // and any exception only moves on to the next attempt.
                for (int i = 0; i < 5; i++)
                {
                    buffer = new byte[255];
                    version = "";
                    try
                    {
                        _serialPort.Write("0004FF\r");
                        Thread.Sleep(300);
                        var bytesRead = _serialPort.Read(buffer, 0, 255);
                        if (bytesRead > 12)
                        {
                            version = Elatec4Version(buffer, bytesRead);
                            if (version.Length > 0)
                                break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (version.Length > 0)
                {
                    fwVersion = version;
                    _log.Debug("Discovered Elatec4 rfid, version: " + fwVersion);
                    ThreadCreatorProvider.GetThreadCreator()
                        .StartBackgroundThread("NfcRfidReader4", ReadElatec4Rfid);
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.Warn("Elatec4 Rfid reader was not initialized." + e.Message);
            }

            // Reached whenever no version was found; the port is closed so a failed probe leaves
            // no open handle behind.
            if (_serialPort.IsOpen)
                _serialPort.Close();
            Console.WriteLine("Elatec4 return false");
            return false;
        }
        public bool DiscoverElatec()
        {
            try
            {
                _serialPort = new SerialPort(_port, 9600);
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteTimeout = 500;
                _serialPort.Open();
                var fw = "";
                // Each attempt sends a space, drops input already received, sends "v", waits 300
                // ms and takes one line; the first non-empty line counts as the firmware version,
                // and a timeout leaves it empty for another try.
                for (int i = 0; i < 5; i++)
                {
                    fw = "";
                    try
                    {
                        _serialPort.DiscardInBuffer();
                        _serialPort.Write(" ");
                        _serialPort.DiscardInBuffer();
                        _serialPort.Write("v");
                        Thread.Sleep(300);
                        fw = _serialPort.ReadLine();
                    }
                    catch
                    {
                    }

                    if (fw.Length > 0)
                        break;
                }

                // The space, discard, "c" sequence is sent whether or not a version was found;
                // ReadElatecRfid repeats it after many failed reads and CheckResponse ends with
                // it, each time before line reading goes on.
                _serialPort.Write(" ");
                Thread.Sleep(100);
                _serialPort.DiscardInBuffer();
                _serialPort.Write("c");
                Thread.Sleep(50);
                if (fw.Length > 0)
                {
                    fwVersion = fw;
                    _log.Debug("Discovered Elatec rfid, version: " + fwVersion);
                    ThreadCreatorProvider.GetThreadCreator()
                        .StartBackgroundThread("NfcRfidReaderThread", ReadElatecRfid);
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.Warn("Elatec Rfid reader was not initialized." + e.Message);
            }

            if (_serialPort.IsOpen)
                _serialPort.Close();

            return false;
        }

        /// <summary>
        /// Runs forever on its background thread. Each pass first runs CheckResponse once 60 s have
        /// passed, then reads one line with the 500 ms port timeout; an empty line, a line starting
        /// with "Mifare", or a failed read clears _tag and sleeps 500 ms, while any other line
        /// becomes the card id with CR and LF removed.
        /// </summary>
        public void ReadElatecRfid()
        {
            _tag = "";
            int failCount = 0;
            int checkResponsePeriod = 60;
            DateTime simulationTime = DateTime.Now.AddSeconds(60);
            DateTime debugPrintTime = DateTime.Now.AddSeconds(1);
            DateTime nextCheckTime = DateTime.Now.AddSeconds(checkResponsePeriod);
            do
            {
                if (DateTime.Now > nextCheckTime)
                {
                    CheckResponse();
                    nextCheckTime = DateTime.Now.AddSeconds(checkResponsePeriod);
                }

                // actual is the id from the previous pass; an event is queued only when a
                // non-empty id differs from it, so any empty or failed read in between makes the
                // same card fire again.
                var actual = _tag;
                if (_simulation && DateTime.Now > simulationTime)
                {
                    actual = "";
                    simulationTime = DateTime.Now.AddSeconds(60);
                }

                var fw = "";
                try
                {
                    fw = _serialPort.ReadLine();
                    if (fw.Length > 0)
                    {
                        if (!fw.StartsWith("Mifare"))
                        {
                            _tag = fw.Replace("\r", "").Replace("\n", "");
                        }
                        else
                        {
                            fw = "";
                        }

                        failCount = 0;
                    }
                }
                catch
                {
                    // A non-empty line resets the counter, so the 51st failed read since the last
                    // non-empty line sends the mode sequence again.
                    failCount++;
                    if (failCount > 50)
                    {
                        _serialPort.Write(" ");
                        Thread.Sleep(100);
                        _serialPort.DiscardInBuffer();
                        _serialPort.Write("c");
                        Thread.Sleep(50);
                        failCount = 0;
                    }
                }

                if (fw.Length == 0)
                {
                    _tag = "";
                    Thread.Sleep(500);
                }
                else
                {
                    if (_simulation && DateTime.Now > debugPrintTime)
                    {
                        debugPrintTime = DateTime.Now.AddSeconds(1);
                        _log.Info("Elatec: 1s update with " + _tag + " ");
                    }

                    if (_tag != actual)
                    {
                        if (_tag != "")
                        {
                            lock (_eventsLock)
                            {
                                _events.Add(
                                    new RfidCardSwipedInternalEvent(new IdTag(ReverseHexBytes(_tag, _reverseBytes))));
                            }
                        }
                    }
                }
            } while (true);
        }

        /// <summary>
        /// Runs forever on its background thread; each cycle clears pending input, sends the
        /// request, waits 1 s and takes one Read of up to 127 bytes. A TimeoutException leaves
        /// bytesRead at 0, which counts as a failed cycle below.
        /// </summary>
        public void ReadElatec4Rfid()
        {
            DateTime simulationTime = DateTime.Now.AddSeconds(60);
            DateTime debugPrintTime = DateTime.Now.AddSeconds(1);
            var buffer = new byte[127];
            int failCount = 0;
            _tag = "";
            while (true)
            {
                // Same change detection as ReadElatecRfid: actual holds the previous id, and in
                // simulation it is blanked every 60 s.
                var actual = _tag;
                if (_simulation)
                {
                    if (DateTime.Now > simulationTime)
                    {
                        actual = "";
                        simulationTime = DateTime.Now.AddSeconds(60);
                    }
                }

                var bytesRead = 0;
                try
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write("050020\r"); // card search
                    Thread.Sleep(1000);
                    bytesRead = _serialPort.Read(buffer, 0, 127);
                }
                catch (TimeoutException)
                {
                }
                // A card reply is more than 14 bytes, ends with 0x0D and has '1' at index 3; the
                // id is every byte from index 10 up to the final 0x0D. With a 20-byte reply, id
                // holds 9 bytes, indexes 10 to 18.
                if (bytesRead > 14 && buffer[bytesRead - 1] == 0xd && buffer[3] == '1')
                {
                    var id = new byte[bytesRead - 11];
                    Buffer.BlockCopy(buffer, 10, id, 0, id.Length);
                    _tag = Encoding.ASCII.GetString(id);
                    if (_simulation && DateTime.Now > debugPrintTime)
                    {
                        debugPrintTime = DateTime.Now.AddSeconds(1);
                        _log.Info("Elatec4: 1s update with " + _tag + " ");
                    }

                    if (_tag != actual)
                    {
                        if (_tag != "")
                        {
                            lock (_eventsLock)
                            {
                                _events.Add(
                                    new RfidCardSwipedInternalEvent(new IdTag(ReverseHexBytes(_tag, _reverseBytes))));
                            }
                        }
                    }
                }
                else
                {
                    _tag = "";
                    // A reply of exactly 5 bytes ending in 0x0D with '0' '0' at indexes 2 and 3
                    // counts as a normal answer without a card and skips the failure count; other
                    // non-card replies and timeouts raise failCount.
                    if (bytesRead >= 5 && buffer[bytesRead - 1] == 0xd)
                    {
                        if (bytesRead == 5)
                        {
                            if (buffer[2] == '0' && buffer[3] == '0')
                                continue;
                        }
                    }

                    failCount++;
                    // The reader's power is switched off and on through Gpios, with a 1 s pause
                    // after each switch, before polling resumes.
                    if (failCount > 60)
                    {
                        // restart Elatec reader after 1 minute of non success reads
                        _log.Warn("Restarting Elatec4 Rfid.");
                        Gpios.RfidOff();
                        Thread.Sleep(1000);
                        Gpios.RfidOn();
                        Thread.Sleep(1000);
                        failCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the order of two-character groups while keeping each group intact, turning
        /// "A1B2C3" into "C3B2A1": i = 0 copies characters 4 and 5, i = 2 copies 2 and 3, i = 4
        /// copies 0 and 1. With reverseBytes false the input comes back unchanged, an empty string
        /// stays empty, and an odd length throws ArgumentException. Static, so PN532Rfid uses it
        /// too.
        /// </summary>
        public static string ReverseHexBytes(string original, bool reverseBytes)
        {
            if (!reverseBytes)
                return original;
            if (original.Length % 2 == 1)
                throw new ArgumentException("Original string must be of even length (was: " + original.Length + " " +
                                            original + ")");
            var len = original.Length;
            var result = new char[len];
            for (var i = 0; i < len; i += 2)
            {
                result[i] = original[len - i - 2];
                result[i + 1] = original[len - i - 1];
            }

            return new string(result);
        }

        /// <summary>
        /// Removes and returns the oldest event, or null when none is queued; it takes the same
        /// lock as the producers, so it can run alongside the reader threads.
        /// </summary>
        public InternalEvent PollEvent()
        {
            lock (_eventsLock)
            {
                if (_events.Count == 0)
                {
                    return null;
                }

                var internalEvent = _events.First();
                _events.RemoveAt(0);
                return internalEvent;
            }
        }


        // This code checks reader response and restarts module if not in proper state
        public void CheckResponse()
        {
            try
            {
                // Called from ReadElatecRfid's loop on the thread that reads lines, so these
                // writes do not interleave with its reads. A reply line not starting with
                // "Mifare", or no line within the timeout, sets restart.
                bool restart = false;
                int delay = 1000;
                _serialPort.Write(" ");
                _serialPort.DiscardInBuffer();
                _serialPort.Write("v");
                Thread.Sleep(200);
                try
                {
                    var fw = _serialPort.ReadLine();
                    if (!fw.StartsWith("Mifare"))
                        restart = true;
                }
                catch
                {
                    restart = true;
                }

                if (restart)
                {
                    // Power-cycles the reader with 1 s pauses and sends the version request again;
                    // that reply is not read and is dropped by the discard that follows.
                    _log.Warn("Restarting Elatec rfid");
                    Gpios.RfidOff();
                    Thread.Sleep(delay);
                    Gpios.RfidOn();
                    Thread.Sleep(delay);
                    _serialPort.Write(" ");
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write("v");
                    Thread.Sleep(200);
                }

                _serialPort.Write(" ");
                Thread.Sleep(100);
                _serialPort.DiscardInBuffer();
                _serialPort.Write("c");
                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failing port does not end the read loop that called
                // this.
                _log.Error(e, "");
            }
        }

        public bool HardReset()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            // Only SimulationViaPipe watches this token; the reader threads keep running and the
            // port stays open.
            _cancellationSource.Cancel();
        }
    }
}
