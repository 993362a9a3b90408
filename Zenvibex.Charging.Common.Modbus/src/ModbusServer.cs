/*
 * Serves two 65536-word register tables over Modbus TCP. Application code fills the input table
 * through the SetInput overloads and reads client-written holding values through GetHolding. Each
 * accepted connection runs Serve on its own task: Serve assembles MBAP frames byte by byte,
 * Execute checks the function, quantities and configured address ranges, copies words out of a
 * table or into the holding table and runs the write handlers, and Reply wraps the resulting PDU.
 * InputLock and _holdingLock guard the two tables, while the _clients lock guards the listener,
 * client list and comm check timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Modbus TCP server (see IModbusServer). Requests are parsed byte by byte through the MBAP
    /// header states of RequestState; only requests for this server's unit id are answered.
    /// With UseSsl the TLS side is nginx (ChargePoint.Platform's NginxConf proxies 802/803 to 127.0.0.1:37933/37934),
    /// so the server then listens on loopback only; otherwise on every address.
    /// </summary>
    public class ModbusServer : IModbusServer
    {
        /// <summary>
        /// Which register addresses clients may read and write; each range is inclusive at both
        /// ends (Min and Max), and a null array rejects every request of that kind.
        /// </summary>
        public class RegistersAccess
        {
            /// <summary>
            /// Only chooses the listen address in Start; the server itself speaks plain TCP either
            /// way.
            /// </summary>
            public bool UseSsl { get; set; }
            public ModbusRegistersRange[] IRReadRange { get; set; }
            public ModbusRegistersRange[] HRReadRange { get; set; }
            /// <summary>
            /// Checked for both 06 and 16, while holding reads use HRReadRange, so a register can
            /// be writable without being readable.
            /// </summary>
            public ModbusRegistersRange[] HRWriteRange { get; set; }
        }

        private const byte ReadHoldingRegisters = 3;
        private const byte ReadInputRegisters = 4;
        private const byte WriteSingleRegister = 6;
        private const byte WriteMultipleRegisters = 16;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly int _port;
        private readonly byte _unitId;
        private readonly RegistersAccess _access;
        /// <summary>
        /// Both tables cover the whole 16-bit address space, so any block that passes IsInRange
        /// indexes inside them.
        /// </summary>
        private readonly ushort[] _inputs = new ushort[65536];
        private readonly ushort[] _holdings = new ushort[65536];
        private readonly object _holdingLock = new object();
        /// <summary>
        /// Keyed by a holding register's start address; RunHandlers picks the keys that fall inside
        /// a written block.
        /// </summary>
        private readonly Dictionary<uint, Func<IModbusServer, Option<ExceptionCode>>> _handlers = new Dictionary<uint, Func<IModbusServer, Option<ExceptionCode>>>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private Timer _commCheckTimer;
        /// <summary>
        /// Set by each accepted read and cleared by the comm check timer; volatile because
        /// connection tasks and the timer thread touch it without a lock.
        /// </summary>
        private volatile bool _readSinceCheck;

        public object InputLock { get; } = new object();

        public bool ReadRequestReceived { get; private set; }

        public ModbusServer(int port, byte unitId, RegistersAccess access)
        {
            _port = port;
            _unitId = unitId;
            _access = access;
        }

        public void Start()
        {
            lock (_clients)
            {
                // A second Start while running does nothing.
                if (_listener != null)
                    return;
                _listener = new TcpListener(_access.UseSsl ? IPAddress.Loopback : IPAddress.Any, _port);
                _listener.Start();
                // The loop gets this instance rather than the field, so it keeps the listener it
                // started with after Stop nulls the field, and ends when Stop makes its accept
                // throw.
                var listener = _listener;
                Task.Run(() => AcceptLoop(listener));
            }
        }

        public void Stop()
        {
            lock (_clients)
            {
                _listener?.Stop();
                _listener = null;
                // Closing a client makes the read in its Serve loop fail or return, so Serve
                // exits; its own Remove then finds nothing because the list is cleared here.
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
                _commCheckTimer?.Dispose();
                _commCheckTimer = null;
            }
        }

        public void Dispose() => Stop();

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }

                lock (_clients)
                    _clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            _log.Debug("Modbus client {0} connected", client.Client.RemoteEndPoint);
            try
            {
                var stream = client.GetStream();
                // Reads come in 512-byte chunks; data is large enough for any payload the 16-bit
                // length field can announce.
                var chunk = new byte[512];
                var data = new byte[65536];
                // The parse state survives across reads, so a request split over several TCP
                // segments and several requests in one chunk are handled alike.
                var state = RequestState.WaitFor_TransactionIdHigh;
                int transactionId = 0, protocolId = 0, length = 0, dataLength = 0;
                byte unitId = 0, function = 0;

                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte b = chunk[i];
                        // Each state stores one header byte; transaction id, protocol id and
                        // length arrive high byte first.
                        switch (state)
                        {
                            case RequestState.WaitFor_TransactionIdHigh: transactionId = b << 8; break;
                            case RequestState.WaitFor_TransactionIdLow: transactionId |= b; break;
                            case RequestState.WaitFor_ProtocolIdHigh: protocolId = b << 8; break;
                            case RequestState.WaitFor_ProtocolIdLow: protocolId |= b; break;
                            case RequestState.WaitFor_LengthHigh: length = b << 8; break;
                            case RequestState.WaitFor_LengthLow: length |= b; break;
                            case RequestState.WaitFor_UnitId: unitId = b; break;
                            case RequestState.WaitFor_FunctionCode: function = b; dataLength = 0; break;
                            case RequestState.WaitFor_Data: data[dataLength++] = b; break;
                        }

                        // The length field counts the unit id and function code before the data.
                        if (state != RequestState.WaitFor_Data || dataLength >= length - 2)
                            state++;
                        // Relies on ReadyFor_Execute directly following WaitFor_Data in
                        // RequestState. This second step covers a request with no data: after the
                        // function code the state moves to WaitFor_Data and, when length is 2, on
                        // to ReadyFor_Execute at once. For a read of 2 registers length is 6, so
                        // execution starts when the fourth data byte makes dataLength 4.
                        if (state == RequestState.WaitFor_Data && dataLength >= length - 2)
                            state++;

                        if (state == RequestState.ReadyFor_Execute)
                        {
                            // Frames with another protocol id or unit id are consumed and dropped
                            // with no reply; the state resets either way for the next frame.
                            if (protocolId == 0 && unitId == _unitId)
                                Reply(stream, transactionId, unitId, Execute(function, data, dataLength));
                            state = RequestState.WaitFor_TransactionIdHigh;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A client closing, Stop closing it or a failing write all end here, and the
                // connection is then dropped.
                _log.Debug(e, "Modbus client connection ended");
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private static void Reply(NetworkStream stream, int transactionId, byte unitId, byte[] pdu)
        {
            // Bytes 2 and 3 (protocol id) stay zero from array initialisation, and the length
            // counts the unit id plus the PDU. A read of 2 registers gives a 6-byte PDU, length 7
            // and a 13-byte frame.
            var frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(transactionId >> 8);
            frame[1] = (byte)transactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unitId;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            stream.Write(frame, 0, frame.Length);
        }

        private byte[] Execute(byte function, byte[] data, int dataLength)
        {
            // Checked before the data length, so an unknown function gets IllegalFunction even
            // with a short body.
            if (function != ReadHoldingRegisters && function != ReadInputRegisters &&
                function != WriteSingleRegister && function != WriteMultipleRegisters)
                return Error(function, ExceptionCode.IllegalFunction);
            if (dataLength < 4)
                return Error(function, ExceptionCode.IllegalDataValue);

            int start = (data[0] << 8) | data[1];
            // A quantity for the reads and for 16, the value itself for 06.
            int countOrValue = (data[2] << 8) | data[3];

            switch (function)
            {
                case ReadHoldingRegisters:
                case ReadInputRegisters:
                {
                    bool input = function == ReadInputRegisters;
                    // 125 registers is the most a read reply can carry, since its byte count (here
                    // up to 250) must fit one byte.
                    if (countOrValue < 1 || countOrValue > 125)
                        return Error(function, ExceptionCode.IllegalDataValue);
                    // The whole block must lie within a single configured range.
                    if (!IsInRange(input ? _access.IRReadRange : _access.HRReadRange, start, countOrValue))
                        return Error(function, ExceptionCode.IllegalDataAddress);

                    // Only reads that pass both checks count for the comm check.
                    _readSinceCheck = true;
                    var reply = new byte[2 + 2 * countOrValue];
                    reply[0] = function;
                    reply[1] = (byte)(2 * countOrValue);
                    // The copy runs under the table's lock, so values a writer publishes together
                    // under InputLock are never seen half updated.
                    lock (input ? InputLock : _holdingLock)
                    {
                        var table = input ? _inputs : _holdings;
                        for (int i = 0; i < countOrValue; i++)
                        {
                            reply[2 + 2 * i] = (byte)(table[start + i] >> 8);
                            reply[3 + 2 * i] = (byte)table[start + i];
                        }
                    }
                    return reply;
                }
                case WriteSingleRegister:
                {
                    if (!IsInRange(_access.HRWriteRange, start, 1))
                        return Error(function, ExceptionCode.IllegalDataAddress);
                    // The value is stored before the handlers run so a handler can read it through
                    // GetHolding; it stays stored even when a handler returns an exception code.
                    lock (_holdingLock)
                        _holdings[start] = (ushort)countOrValue;
                    // The normal reply to 06 echoes the request's address and value.
                    return RunHandlers(function, start, 1) ?? new[] { function, data[0], data[1], data[2], data[3] };
                }
                default: // WriteMultipleRegisters
                {
                    // Byte 4 is the byte count, which must be exactly twice the quantity, and the
                    // body must hold that many bytes after it. For 2 registers at 0 the data is 00
                    // 00 00 02 04 followed by 4 value bytes.
                    if (countOrValue < 1 || countOrValue > 123 || dataLength < 5 || data[4] != 2 * countOrValue || dataLength < 5 + data[4])
                        return Error(function, ExceptionCode.IllegalDataValue);
                    if (!IsInRange(_access.HRWriteRange, start, countOrValue))
                        return Error(function, ExceptionCode.IllegalDataAddress);
                    lock (_holdingLock)
                    {
                        for (int i = 0; i < countOrValue; i++)
                            _holdings[start + i] = (ushort)((data[5 + 2 * i] << 8) | data[6 + 2 * i]);
                    }
                    // On success the reply echoes start address and quantity, not the values.
                    return RunHandlers(function, start, countOrValue) ?? new[] { function, data[0], data[1], data[2], data[3] };
                }
            }
        }

        /// <summary>
        /// Sets bit 7 of the function code, so 03 becomes 0x83.
        /// </summary>
        private static byte[] Error(byte function, ExceptionCode code) => new[] { (byte)(function | 0x80), (byte)code };

        private static bool IsInRange(ModbusRegistersRange[] ranges, int start, int count)
        {
            // The first test keeps start + count within the tables; the second needs one range
            // holding both the first and last register. With a range 0 to 21, start 20 and count 2
            // end at 21 and pass, while count 3 ends at 22 and fails unless another range covers
            // 20 to 22.
            return ranges != null && start + count <= 65536 &&
                   ranges.Any(r => r != null && start >= r.Min && start + count - 1 <= r.Max);
        }

        /// <summary>
        /// Runs the handlers of the registers starting inside the written block; the first
        /// exception code returned becomes the reply.
        /// </summary>
        private byte[] RunHandlers(byte function, int start, int count)
        {
            List<Func<IModbusServer, Option<ExceptionCode>>> handlers;
            lock (_handlers)
                handlers = _handlers.Where(h => h.Key >= start && h.Key < start + count).OrderBy(h => h.Key).Select(h => h.Value).ToList();

            foreach (var handler in handlers)
            {
                Option<ExceptionCode> result;
                try
                {
                    result = handler(this);
                }
                catch (Exception e)
                {
                    _log.Error(e, "Modbus write handler failed");
                    // An exception from a handler reaches the client as ServerDeviceFailure.
                    result = ExceptionCode.ServerDeviceFailure;
                }

                // The first exception code becomes the reply, and later handlers in the block do
                // not run.
                if (result.HasValue)
                    return Error(function, result.Value);
            }

            // Null tells Execute to send its normal echo reply.
            return null;
        }

        public void SetHandler(HoldingRegister register, Func<IModbusServer, Option<ExceptionCode>> handler)
        {
            lock (_handlers)
                _handlers[(uint)register] = handler;
        }

        public void StartModbusCommCheckTimer(Action onCheck, int periodMs)
        {
            lock (_clients)
            {
                // A new timer replaces any earlier one; Stop also disposes it.
                _commCheckTimer?.Dispose();
                // The first tick comes after periodMs, so ReadRequestReceived describes the period
                // that just ended; onCheck runs on a thread-pool thread.
                _commCheckTimer = new Timer(_ =>
                {
                    ReadRequestReceived = _readSinceCheck;
                    _readSinceCheck = false;
                    onCheck();
                }, null, periodMs, periodMs);
            }
        }

        private void SetInputWords(InputRegister register, params ushort[] words)
        {
            // The register value plus the word count must stay within 65536, or Array.Copy throws.
            lock (InputLock)
                Array.Copy(words, 0, _inputs, (int)register, words.Length);
        }

        private ushort[] GetHoldingWords(HoldingRegister register, int count)
        {
            var words = new ushort[count];
            lock (_holdingLock)
                Array.Copy(_holdings, (int)register, words, 0, count);
            return words;
        }

        private static ushort[] Words(long value, int count)
        {
            var words = new ushort[count];
            // Word 0 takes the highest 16 bits: Words(0x0001000200030004, 4) gives 1, 2, 3, 4, and
            // an int -2 widened to long gives 0xFFFF, 0xFFFE for 2 words.
            for (int i = 0; i < count; i++)
                words[i] = (ushort)(value >> (16 * (count - 1 - i)));
            return words;
        }

        private static ushort[] Words(params float[] values)
        {
            // Each float becomes its IEEE 754 bit pattern as two words, in argument order; 1.0f
            // gives 0x3F80, 0x0000.
            return values.SelectMany(v => Words(BitConverter.SingleToInt32Bits(v), 2)).ToArray();
        }

        /// <summary>
        /// Converts to UTC first and truncates fractional seconds; dates before 1970 give negative
        /// seconds.
        /// </summary>
        private static long UnixSeconds(DateTime value) => (long)(value.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

        public void SetInput(InputRegister register, ushort value) => SetInputWords(register, value);
        public void SetInput(InputRegister register, int value) => SetInputWords(register, Words(value, 2));
        public void SetInput(InputRegister register, bool value) => SetInputWords(register, (ushort)(value ? 1 : 0));
        public void SetInput(InputRegister register, float value) => SetInputWords(register, Words(value));
        public void SetInput(InputRegister register, long value) => SetInputWords(register, Words(value, 4));
        public void SetInput(InputRegister register, DateTime value) => SetInputWords(register, Words(UnixSeconds(value), 4));
        public void SetInput(InputRegister register, TimeSpan value) => SetInputWords(register, Words((long)value.TotalSeconds, 4));
        public void SetInput(InputRegister register, Phase3 value) => SetInputWords(register, Words(value.L1, value.L2, value.L3));
        public void SetInput(InputRegister register, Phase3Total value) => SetInputWords(register, Words(value.L1, value.L2, value.L3, value.Total));

        /// <summary>
        /// Writes length characters (ASCII, two per register, zero padded) from the register on.
        /// </summary>
        public void SetInput(InputRegister register, string value, int length)
        {
            // One extra byte leaves the last register of an odd length padded with zero.
            var bytes = new byte[length + 1];
            // Longer strings are cut to length characters, and a shorter or null value leaves the
            // rest zero. With length 5 and "ABC" the three words are 0x4142, 0x4300, 0x0000.
            Encoding.ASCII.GetBytes(value ?? "", 0, Math.Min(length, (value ?? "").Length), bytes, 0);
            var words = new ushort[(length + 1) / 2];
            for (int i = 0; i < words.Length; i++)
                words[i] = (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1]);
            SetInputWords(register, words);
        }

        public void GetHolding(HoldingRegister register, out float value)
        {
            var w = GetHoldingWords(register, 2);
            // High word first, the inverse of Words(float).
            value = BitConverter.Int32BitsToSingle((w[0] << 16) | w[1]);
        }

        public void GetHolding(HoldingRegister register, out DateTime value)
        {
            // Folds the four words, high first, into one count of seconds.
            var seconds = GetHoldingWords(register, 4).Aggregate(0L, (acc, w) => (acc << 16) | w);
            // The result is a UTC DateTime, since DateTime.UnixEpoch is UTC.
            value = DateTime.UnixEpoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Reads up to length characters, ending at the first zero byte.
        /// </summary>
        public void GetHolding(HoldingRegister register, out string value, int length)
        {
            // Reads (length + 1) / 2 words and drops the padding byte of an odd length.
            var bytes = GetHoldingWords(register, (length + 1) / 2).SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).Take(length).ToArray();
            int end = Array.IndexOf(bytes, (byte)0);
            // With no zero byte, all length characters are used.
            value = Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }
    }
}
