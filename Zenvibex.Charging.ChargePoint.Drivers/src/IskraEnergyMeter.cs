/*
 * Reads an energy meter over Modbus RTU on a serial port and turns raw input registers into
 * frequency, voltage, current, power factor, active power and energy counter readings for the
 * IEnergyMeter interface. The constructor picks the port and slave address. InitCommunication then
 * opens a shared NModbus master and reads the serial number, the model and the counter exponents,
 * and the model type it detects decides how many registers every later read asks for. All register
 * traffic goes through ReadRegisters under one static lock, which also tracks failures, sets
 * _hasErrors and throttles reads after errors. A background loop probes the currents every 10
 * seconds, and PollEvent turns changes in _hasErrors into fault events.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using NModbus;
using NModbus.IO;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Each instance talks to one meter address, but the Modbus master, its stream and both locks
    /// are static, so all instances in the process share one bus connection.
    /// </summary>
    public class IskraEnergyMeter : IEnergyMeter
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Shared by every instance: the first CreateModbus call builds them, and Dispose tears
        /// them down for all instances.
        /// </summary>
        private static PortStream? _portStream;
        private static IModbusSerialMaster? _master;
        /// <summary>
        /// Set only by the instance whose CreateModbus call actually built the master; other
        /// instances leave it null.
        /// </summary>
        private SerialPort? _port;
        /// <summary>
        /// Holds the last serial read, or an empty string after a failed read; it stays null until
        /// InitCommunication or TrySettingMIDAddress runs.
        /// </summary>
        private string? _serialNumber;
        private string? _modelName;
        /// <summary>
        /// Written only by ReadModel and used by every read to pick register counts; None makes
        /// checked reads return null.
        /// </summary>
        private ModelType _modelType;
        private int _evseId;
        /// <summary>
        /// _hasErrors is the current fault state kept by ReadRegisters and InitCommunication;
        /// _hasErrorsOld is the state last reported by PollEvent, which emits an event only when
        /// the two differ.
        /// </summary>
        private bool _hasErrors = false;
        private bool _hasErrorsOld = false;
        /// <summary>
        /// Static, so the master is created once and register traffic from all instances on the
        /// shared master is serialized. Both are Monitor locks, so taking one again on the same
        /// thread does not block.
        /// </summary>
        private static readonly object _lockCreateModbus = new object();
        private static readonly object _lockReadWrite = new object();

        /// <summary>
        /// Used both as the pause between register writes and as the serial read timeout, in
        /// milliseconds.
        /// </summary>
        private const int ShortSleep = 50;
        /// <summary>
        /// Address 33 is used for the isInch setup; addresses 1 and 2 select the meter for evse 1
        /// and for any other evse id.
        /// </summary>
        private const byte DefaultMeterAddress = 33;
        private const byte DuoMeter1Address = 1;
        private const byte DuoMeter2Address = 2;
        private readonly string _portName;
        private byte _meterAddress;
        /// <summary>
        /// Turns on console tracing of raw registers and converted values.
        /// </summary>
        private bool _debug = false;
        private const float Zero = 0f;

        /// <summary>
        /// Keeps the last successful counter reading, so GetMeterValue can still return it when a
        /// read fails.
        /// </summary>
        private Phase3TotalUL _lastReadMeterValues;


        public MeterType MeterType => MeterType.SelfCommunicatedMeter;

        /// <summary>
        /// Set from the model name prefix by ReadModel; None blocks all checked reads.
        /// </summary>
        internal enum ModelType
        {
            None,
            Iskra1Phase,
            Iskra3Phase
        }

        #region WM Registers

        /// <summary>
        /// One power-of-ten exponent per energy counter, applied by
        /// UpdateCounterValuesWithExponents. InitCommunication replaces it and it becomes null when
        /// the exponent read fails, in which case ReadEnergyCounters reads it again.
        /// </summary>
        private short[] _counterExponents = new short[4];

        /// <summary>
        /// Start addresses passed to ReadInputRegisters. Each value here takes two registers, and
        /// the 3-phase meter returns one value per phase, with the total first for power and power
        /// factor.
        /// </summary>
        private const ushort ISKRA_WM_PMEAN_T = 140;
        private const ushort ISKRA_WM_PFMEAN_T = 164;
        private const ushort ISKRA_WM_IRMS_A = 126;
        private const ushort ISKRA_WM_FREQ = 105;
        private const ushort ISKRA_WM_URMS_A = 107;

        // register for T3 counters
        private const ushort ISKRA_WM3_METER_EXPONENT_T = 414;
        private const ushort ISKRA_WM3_METER_VALUE_T = 418;
        /// <summary>
        /// The 1-phase meter uses a single exponent register and a single two-register counter at
        /// these addresses.
        /// </summary>
        private const ushort ISKRA_WM1_METER_EXPONENT_T = 401;
        private const ushort ISKRA_WM1_METER_VALUE_T = 406;

        #endregion

        /// <summary>
        /// Cancelled by Dispose to stop ConnectionTestLoop.
        /// </summary>
        private CancellationTokenSource _cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// With testConnection set it returns before any port is opened, so the instance is left
        /// for probing, for example through CanGetSerial, which opens the port itself.
        /// </summary>
        public IskraEnergyMeter(int evseId, bool isInch, bool testConnection)
        {
            _evseId = evseId;
            _meterAddress = isInch ? DefaultMeterAddress : (_evseId == 1 ? DuoMeter1Address : DuoMeter2Address);
            _portName = isInch ? "/dev/ttyO2" : "/dev/ttyO1";

            if (testConnection)
            {
                return;
            }

            InitCommunication();

            // After a good init the 10-second probe loop starts. After a failed init no loop runs,
            // so _hasErrors changes only when some caller's read succeeds again.
            if (_hasErrors == false)
            {
                Task.Run(ConnectionTestLoop);
            }
            else
            {
                // Only the isInch setup treats a failed init as fatal. The other setup keeps the
                // instance with _hasErrors set, so its first PollEvent reports a hardware fault.
                if ((testConnection == false) & isInch)
                {
                    throw new Exception("No communication with IskraEnergyMeter");
                }
            }
        }

        /// <summary>
        /// After a failed read, checked reads are skipped. ReadRegisters returns null for 29 calls
        /// and tries the bus again on the 30th, so a dead meter does not cost retries and timeouts
        /// on every poll.
        /// </summary>
        private bool _willSkipDueErrors;
        private static int MaxSkipsDueErrors = 30;
        private int _skipsDueErrors;

        /// <summary>
        /// Every 10 seconds it clears the skip flag and reads the currents, so the probe reaches
        /// the bus unless no model was detected, and it refreshes _hasErrors for PollEvent.
        /// ReadRegisters takes the same _lockReadWrite again, which works because Monitor locks are
        /// reentrant. Dispose cancels the token, so the pending Task.Delay throws and the loop
        /// ends.
        /// </summary>
        private async Task ConnectionTestLoop()
        {
            while (_cancellationSource.IsCancellationRequested == false)
            {
                lock (_lockReadWrite)
                {
                    _willSkipDueErrors = false;
                    ReadCurrents();
                }

                await Task.Delay(10_000, _cancellationSource.Token);
            }
        }


        /// <summary>
        /// Opens the shared master if needed and returns true when the serial number registers come
        /// back complete. Any exception, such as the port failing to open, gives false.
        /// </summary>
        public bool CanGetSerial()
        {
            try
            {
                CreateModbus();
                var serial = ReadSerialNumber(3);
                bool can = serial.Length > 0;
                _log.Debug($"Probe for IskraEnergyMeter serial:[{serial}]");
                return can;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Because _master is static, only the first caller builds the port and master; later
        /// callers from any instance return at once and reuse it. If Open throws, _master stays
        /// null and the next call tries again with a new SerialPort.
        /// </summary>
        private void CreateModbus()
        {
            lock (_lockCreateModbus)
            {
                if (_master != null)
                {
                    return;
                }

                _port = new SerialPort(_portName, 19200);
                _port.DataBits = 8;
                _port.Parity = Parity.None;
                _port.StopBits = StopBits.Two;
                _port.WriteTimeout = 100;
                _port.ReadTimeout = ShortSleep;

                _portStream = new PortStream(_port);

                // The RTU master is built only after Open succeeds, so a failed Open leaves
                // _master null.
                _port.Open();

                _master = new ModbusFactory().CreateRtuMaster(_portStream);
            }
        }

        /// <summary>
        /// Reads the serial number, then the model, then the counter exponents. The order matters
        /// because ReadModel sets _modelType, which ReadCounterExponents uses to pick one or four
        /// exponent registers. An exception, an unknown model, missing exponents or an empty serial
        /// all mark the meter as faulty and start the skip countdown, so the next 29 checked reads
        /// return null without touching the bus. The method never throws.
        /// </summary>
        private void InitCommunication()
        {
            bool initFailed = false;
            try
            {
                CreateModbus();

                _serialNumber = ReadSerialNumber(3);
                _modelName = ReadModel(3);

                _log.Debug(
                    $"IskraEnergyMeter address:{_meterAddress} serial:[{_serialNumber}],model:[{_modelName}]");

                _counterExponents = ReadCounterExponents(3);

                // because only Iskra WM3 can measure frequency
                if ((_modelType == ModelType.Iskra3Phase) & (ChargePointModelProvider.Model ==
                                                             ChargePointModel.TellebexMob))
                {
                    InitIskraWM3F();
                }

                // The read methods report failure by returning empty or null rather than throwing,
                // and this check catches those cases; CreateModbus can still throw, for example
                // when the port cannot be opened.
                if ((_modelType == ModelType.None) || (_counterExponents == null) || (_serialNumber == ""))
                {
                    initFailed = true;
                }
            }
            catch
            {
                initFailed = true;
            }

            if (initFailed)
            {
                _log.Error($"IskraEnergyMeter initialization failed for address: {_meterAddress}");
                _hasErrors = true;
                _willSkipDueErrors = true;
                _skipsDueErrors = 0;
            }
        }

        /// <summary>
        /// Times 100 counter reads and prints the total elapsed time and the integer average in
        /// milliseconds per call. It then ends the process with exit code -1, so nothing runs after
        /// it.
        /// </summary>
        private void TestSpeed()
        {
            var stopwatch = new Stopwatch();
            int count = 100;
            stopwatch.Start();
            for (int i = 0; i < count; i++)
            {
                _debug = false;
                ReadEnergyCounters();
                _debug = false;
            }

            Console.WriteLine("elapsed: {0}, {1} ms/call", stopwatch.Elapsed, stopwatch.ElapsedMilliseconds / count);
            Environment.Exit(-1);
        }

        /// <summary>
        /// Writes four register pairs (421/422, 431/432, 441/442, 451/452) with a ShortSleep pause
        /// after each write, holding _lockReadWrite so polling cannot interleave. The first
        /// exception skips every later write and is only logged as a warning, so InitCommunication
        /// carries on either way. InitCommunication calls it only for a 3-phase model on the charge
        /// point model it checks.
        /// </summary>
        private void InitIskraWM3F()
        {
            try
            {
                lock (_lockReadWrite)
                {
                    _master!.WriteSingleRegister(_meterAddress, 421, 1); // parameter group 1
                    Thread.Sleep(ShortSleep);
                    _master!.WriteSingleRegister(_meterAddress, 422, 1); // frequency param

                    Thread.Sleep(ShortSleep);
                    _master!.WriteSingleRegister(_meterAddress, 431, 5);
                    Thread.Sleep(ShortSleep);

                    _master!.WriteSingleRegister(_meterAddress, 432, 1); // frequency
                    Thread.Sleep(ShortSleep);

                    _master!.WriteSingleRegister(_meterAddress, 441, 9);
                    Thread.Sleep(ShortSleep);
                    _master!.WriteSingleRegister(_meterAddress, 442, 1); // power factor param

                    Thread.Sleep(ShortSleep);
                    _master!.WriteSingleRegister(_meterAddress, 451, 13);
                    Thread.Sleep(ShortSleep);
                    _master!.WriteSingleRegister(_meterAddress, 452, 1); // cos (phi) total

                    Thread.Sleep(ShortSleep);
                }
            }
            catch
            {
                _log.Warn("InitIskraWM3F failed");
            }
        }

        /// <summary>
        /// Sends one write-single-register request (Modbus function 6) as a hand-built RTU frame
        /// straight to _port, bypassing the NModbus master, then prints whatever reply has arrived
        /// after 200 ms. The frame is slave address, function code, register high and low byte,
        /// value high and low byte, then CRC low and high byte; only these 8 bytes of the 128-byte
        /// buffer are written. Exceptions, including read timeouts, are printed rather than thrown.
        /// </summary>
        public void SendPort(ushort addr, ushort val)
        {
            byte[] send_buf = new byte[128];

            send_buf[0] = _meterAddress;
            send_buf[1] = 6;
            send_buf[2] = (byte) (addr >> 8);
            send_buf[3] = (byte) (addr & 0xFF);
            send_buf[4] = (byte) (val >> 8);
            send_buf[5] = (byte) (val & 0xFF);

            byte[] crc;
            // The CRC covers the first six bytes; CalcCrc returns the low byte in crc[0], which
            // goes first on the wire.
            CalcCrc(send_buf, 6, out crc);
            send_buf[6] = crc[0];
            send_buf[7] = crc[1];

            Console.WriteLine($"Send reg: {addr}, v:{val}");

            try
            {
                _port!.Write(send_buf, 0, 8);
                // A fixed pause, so that the reply is already in the input buffer before the
                // single Read call.
                Thread.Sleep(200);
                Console.WriteLine("poslal: {0}", 8);

                byte[] buffer = new byte[1024];
                int res = _port.Read(buffer, 0, 1024);

                for (int i = 0; i < res; i++)
                {
                    Console.Write("{0:X},", buffer[i]);
                }

                Console.WriteLine($"\nGot = {res}");

                // A 5-byte reply is treated as an exception response, and its bytes 1 and 2 are
                // printed in hex.
                if (res == 5)
                {
                    CalcCrc(buffer, 3, out crc);
                    Console.WriteLine($"Response Error: {buffer[1]:X}, {buffer[2]:X}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("klecnu {0}", e.Message);
            }
        }


        /// <summary>
        /// Table-driven CRC over the first len bytes of msg. Both CRC bytes start at 0xFF. For each
        /// byte, the table pair at index 2 × (byte XOR low CRC byte) gives the new high byte and a
        /// value that is XORed with the old high byte to form the new low byte. The table holds 256
        /// such pairs, and the result is written low byte first.
        /// </summary>
        private void CalcCrc(byte[] msg, int len, out byte[] crc)
        {
            crc = new byte[2];
            byte[] auchCRC =
            {
                0x00, 0x00, 0xc0, 0xc1, 0xc1, 0x81, 0x01, 0x40,
                0xc3, 0x01, 0x03, 0xc0, 0x02, 0x80, 0xc2, 0x41,
                0xc6, 0x01, 0x06, 0xc0, 0x07, 0x80, 0xc7, 0x41,
                0x05, 0x00, 0xc5, 0xc1, 0xc4, 0x81, 0x04, 0x40,
                0xcc, 0x01, 0x0c, 0xc0, 0x0d, 0x80, 0xcd, 0x41,
                0x0f, 0x00, 0xcf, 0xc1, 0xce, 0x81, 0x0e, 0x40,
                0x0a, 0x00, 0xca, 0xc1, 0xcb, 0x81, 0x0b, 0x40,
                0xc9, 0x01, 0x09, 0xc0, 0x08, 0x80, 0xc8, 0x41,
                0xd8, 0x01, 0x18, 0xc0, 0x19, 0x80, 0xd9, 0x41,
                0x1b, 0x00, 0xdb, 0xc1, 0xda, 0x81, 0x1a, 0x40,
                0x1e, 0x00, 0xde, 0xc1, 0xdf, 0x81, 0x1f, 0x40,
                0xdd, 0x01, 0x1d, 0xc0, 0x1c, 0x80, 0xdc, 0x41,
                0x14, 0x00, 0xd4, 0xc1, 0xd5, 0x81, 0x15, 0x40,
                0xd7, 0x01, 0x17, 0xc0, 0x16, 0x80, 0xd6, 0x41,
                0xd2, 0x01, 0x12, 0xc0, 0x13, 0x80, 0xd3, 0x41,
                0x11, 0x00, 0xd1, 0xc1, 0xd0, 0x81, 0x10, 0x40,
                0xf0, 0x01, 0x30, 0xc0, 0x31, 0x80, 0xf1, 0x41,
                0x33, 0x00, 0xf3, 0xc1, 0xf2, 0x81, 0x32, 0x40,
                0x36, 0x00, 0xf6, 0xc1, 0xf7, 0x81, 0x37, 0x40,
                0xf5, 0x01, 0x35, 0xc0, 0x34, 0x80, 0xf4, 0x41,
                0x3c, 0x00, 0xfc, 0xc1, 0xfd, 0x81, 0x3d, 0x40,
                0xff, 0x01, 0x3f, 0xc0, 0x3e, 0x80, 0xfe, 0x41,
                0xfa, 0x01, 0x3a, 0xc0, 0x3b, 0x80, 0xfb, 0x41,
                0x39, 0x00, 0xf9, 0xc1, 0xf8, 0x81, 0x38, 0x40,
                0x28, 0x00, 0xe8, 0xc1, 0xe9, 0x81, 0x29, 0x40,
                0xeb, 0x01, 0x2b, 0xc0, 0x2a, 0x80, 0xea, 0x41,
                0xee, 0x01, 0x2e, 0xc0, 0x2f, 0x80, 0xef, 0x41,
                0x2d, 0x00, 0xed, 0xc1, 0xec, 0x81, 0x2c, 0x40,
                0xe4, 0x01, 0x24, 0xc0, 0x25, 0x80, 0xe5, 0x41,
                0x27, 0x00, 0xe7, 0xc1, 0xe6, 0x81, 0x26, 0x40,
                0x22, 0x00, 0xe2, 0xc1, 0xe3, 0x81, 0x23, 0x40,
                0xe1, 0x01, 0x21, 0xc0, 0x20, 0x80, 0xe0, 0x41,
                0xa0, 0x01, 0x60, 0xc0, 0x61, 0x80, 0xa1, 0x41,
                0x63, 0x00, 0xa3, 0xc1, 0xa2, 0x81, 0x62, 0x40,
                0x66, 0x00, 0xa6, 0xc1, 0xa7, 0x81, 0x67, 0x40,
                0xa5, 0x01, 0x65, 0xc0, 0x64, 0x80, 0xa4, 0x41,
                0x6c, 0x00, 0xac, 0xc1, 0xad, 0x81, 0x6d, 0x40,
                0xaf, 0x01, 0x6f, 0xc0, 0x6e, 0x80, 0xae, 0x41,
                0xaa, 0x01, 0x6a, 0xc0, 0x6b, 0x80, 0xab, 0x41,
                0x69, 0x00, 0xa9, 0xc1, 0xa8, 0x81, 0x68, 0x40,
                0x78, 0x00, 0xb8, 0xc1, 0xb9, 0x81, 0x79, 0x40,
                0xbb, 0x01, 0x7b, 0xc0, 0x7a, 0x80, 0xba, 0x41,
                0xbe, 0x01, 0x7e, 0xc0, 0x7f, 0x80, 0xbf, 0x41,
                0x7d, 0x00, 0xbd, 0xc1, 0xbc, 0x81, 0x7c, 0x40,
                0xb4, 0x01, 0x74, 0xc0, 0x75, 0x80, 0xb5, 0x41,
                0x77, 0x00, 0xb7, 0xc1, 0xb6, 0x81, 0x76, 0x40,
                0x72, 0x00, 0xb2, 0xc1, 0xb3, 0x81, 0x73, 0x40,
                0xb1, 0x01, 0x71, 0xc0, 0x70, 0x80, 0xb0, 0x41,
                0x50, 0x00, 0x90, 0xc1, 0x91, 0x81, 0x51, 0x40,
                0x93, 0x01, 0x53, 0xc0, 0x52, 0x80, 0x92, 0x41,
                0x96, 0x01, 0x56, 0xc0, 0x57, 0x80, 0x97, 0x41,
                0x55, 0x00, 0x95, 0xc1, 0x94, 0x81, 0x54, 0x40,
                0x9c, 0x01, 0x5c, 0xc0, 0x5d, 0x80, 0x9d, 0x41,
                0x5f, 0x00, 0x9f, 0xc1, 0x9e, 0x81, 0x5e, 0x40,
                0x5a, 0x00, 0x9a, 0xc1, 0x9b, 0x81, 0x5b, 0x40,
                0x99, 0x01, 0x59, 0xc0, 0x58, 0x80, 0x98, 0x41,
                0x88, 0x01, 0x48, 0xc0, 0x49, 0x80, 0x89, 0x41,
                0x4b, 0x00, 0x8b, 0xc1, 0x8a, 0x81, 0x4a, 0x40,
                0x4e, 0x00, 0x8e, 0xc1, 0x8f, 0x81, 0x4f, 0x40,
                0x8d, 0x01, 0x4d, 0xc0, 0x4c, 0x80, 0x8c, 0x41,
                0x44, 0x00, 0x84, 0xc1, 0x85, 0x81, 0x45, 0x40,
                0x87, 0x01, 0x47, 0xc0, 0x46, 0x80, 0x86, 0x41,
                0x82, 0x01, 0x42, 0xc0, 0x43, 0x80, 0x83, 0x41,
                0x41, 0x00, 0x81, 0xc1, 0x80, 0x81, 0x40, 0x40
            };
            byte uchCRCHi = 0xff;
            byte uchCRCLo = 0xff;
            short uIndex;
            int i = 0;
            while (len-- > 0)
            {
                var oldcrch = uchCRCHi;
                // msg[i] ^ uchCRCLo is 0..255, so uIndex stays within 0..510 and uIndex + 1 stays
                // inside the 512-byte table.
                uIndex = (short) (2 * (msg[i] ^ uchCRCLo));
                uchCRCHi = auchCRC[uIndex];
                uchCRCLo = (byte) (oldcrch ^ auchCRC[uIndex + 1]);
                i++;
            }

            crc[0] = uchCRCLo;
            crc[1] = uchCRCHi;
        }

        /// <summary>
        /// Reads four registers from address 9 and unpacks each into two characters, high byte
        /// first, giving an 8-character string; register 0x4142 yields characters 0x41 then 0x42.
        /// checkModelType is false, so it works before the model is known and during skip periods.
        /// A failed or short read returns an empty string, which callers treat as no meter.
        /// </summary>
        public string? ReadSerialNumber(int retries = 3)
        {
            const ushort rlen = 4;

            var res = ReadRegisters(9, rlen, retries, checkModelType: false);

            if (res == null || res.Length != rlen)
            {
                return "";
            }

            char[] serialNumber = new char[res.Length * 2];
            int i = 0;
            foreach (var val in res)
            {
                serialNumber[2 * i] = unchecked((char) (val >> 8));
                serialNumber[2 * i + 1] = unchecked((char) (val & 0xFF));
                i++;
            }

            return new string(serialNumber);
        }

        /// <summary>
        /// Reads eight registers from address 1 as a 16-character name and sets _modelType from its
        /// prefix: WM3 means 3-phase, WM1 means 1-phase and anything else None. A failed read
        /// returns an empty string before that assignment, so _modelType keeps its previous value.
        /// </summary>
        public string? ReadModel(int retries = 3)
        {
            const ushort rlen = 8;

            var res = ReadRegisters(1, rlen, retries, checkModelType: false);

            if (res == null || res.Length != rlen)
            {
                return "";
            }

            var name = StringFromRegisters(res);

            if (name.StartsWith("WM3"))
            {
                _modelType = ModelType.Iskra3Phase;
            }
            else if (name.StartsWith("WM1"))
            {
                _modelType = ModelType.Iskra1Phase;
            }
            else
            {
                _modelType = ModelType.None;
            }

            return name;
        }

        /// <summary>
        /// Two characters per register, high byte first; nothing is trimmed, so zero bytes stay in
        /// the string as characters.
        /// </summary>
        private string StringFromRegisters(ushort[] res)
        {
            char[] name = new char[res.Length * 2];
            int i = 0;
            foreach (var val in res)
            {
                name[2 * i] = unchecked((char) (val >> 8));
                name[2 * i + 1] = unchecked((char) (val & 0xFF));
                i++;
            }

            return new string(name);
        }

        /// <summary>
        /// One T5 value from two registers at ISKRA_WM_FREQ. It returns null when the read is
        /// skipped, fails or the model is None.
        /// </summary>
        private float? ReadFrequency()
        {
            const ushort rlen = 2;
            var res = ReadRegisters(ISKRA_WM_FREQ, rlen);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var floatValues = ConvertT5Values(res, 1);

            float f = floatValues[0];
            if (_debug)
            {
                Console.WriteLine($"f: {f}");
            }

            return f;
        }

        /// <summary>
        /// The 3-phase model reads six registers for three values; any other model reads two
        /// registers for one value.
        /// </summary>
        private float[]? ReadVoltages()
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 3 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? (2 * fase) : (1 * 2);
            var res = ReadRegisters(ISKRA_WM_URMS_A, (ushort) rlen);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var fv = ConvertT5Values(res, fase);

            ShowValues(fv, "U: ");
            return fv;
        }

        /// <summary>
        /// Tries to get a meter answering at address 1 for evse 1 or address 2 for any other evse
        /// id. It first probes the target address with one serial read, swapping _meterAddress
        /// temporarily and restoring it, and returns true without writing when a meter answers
        /// there. Otherwise it tries the change from address 33 and then from the other duo
        /// address, holding _lockReadWrite so polling cannot use the bus between steps.
        /// </summary>
        public bool SetMeterAddress(int evseId)
        {
            byte MIDaddress = DefaultMeterAddress;
            byte newAddress = (evseId == 1) ? DuoMeter1Address : DuoMeter2Address;
            byte otherNewAddress = (evseId == 1) ? DuoMeter2Address : DuoMeter1Address;

            byte old = _meterAddress;
            _meterAddress = newAddress;
            // ReadSerialNumber ignores the skip state, so this probe reaches the bus even after
            // errors.
            var alreadyConfigured = ReadSerialNumber(1) != "";
            _meterAddress = old;

            if (alreadyConfigured)
            {
                return true;
            }

            lock (_lockReadWrite)
            {
                if (TrySettingMIDAddress(MIDaddress, newAddress, evseId))
                {
                    return true;
                }

                if (TrySettingMIDAddress(otherNewAddress, newAddress, evseId))
                {
                    return true;
                }

                _log.Error($"Failed to configure MID, evseId:{evseId}, newAddress:{newAddress}");
            }

            return false;
        }

        /// <summary>
        /// Sends newAddress to register 202 of the meter at slave, then writes 1 to register 12 at
        /// newAddress. If that second write throws, it waits 300 ms and reads the serial number at
        /// _meterAddress; only an empty serial rethrows, otherwise the failure is ignored.
        /// InitCommunication then runs and never throws, so true means the writes went through, not
        /// that the meter initialized; _hasErrors tells that. Any exception gives a warning and
        /// false.
        /// </summary>
        private bool TrySettingMIDAddress(byte slave, byte newAddress, int evseId)
        {
            try
            {
                // Cleared first, so a failed attempt leaves an empty serial for GetSerialNumber.
                _serialNumber = "";

                _master!.WriteSingleRegister(slave, 202, newAddress);

                Thread.Sleep(ShortSleep);
                try
                {
                    _master!.WriteSingleRegister(newAddress, 12, 1);

                    Thread.Sleep(ShortSleep);
                }
                catch
                {
                    Thread.Sleep(300);
                    _serialNumber = ReadSerialNumber(1);

                    if (_serialNumber == "")
                    {
                        // The bare throw keeps the original write exception, which the outer catch
                        // logs.
                        throw;
                    }
                }

                InitCommunication();
                _log.Info($"MID configured for evseId:{evseId}, newAddress:{newAddress}");
                return true;
            }
            catch (Exception e)
            {
                _log.Warn(
                    $"MID failed for slave:{slave}, evseId:{evseId}, newAddress:{newAddress}, m:{e.Message}");
            }

            return false;
        }


        /// <summary>
        /// The 3-phase model reads eight registers from ISKRA_WM3_METER_VALUE_T as four counters
        /// with the total first; the 1-phase model reads two registers from ISKRA_WM1_METER_VALUE_T
        /// as one counter. The raw T3 integers are then scaled by the per-counter exponents. It
        /// returns null when the counter read or the exponent read fails.
        /// </summary>
        public ulong[]? ReadEnergyCounters()
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 4 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? (2 * fase) : (1 * 2);
            var register = (_modelType == ModelType.Iskra3Phase)
                ? ISKRA_WM3_METER_VALUE_T
                : ISKRA_WM1_METER_VALUE_T;
            var res = ReadRegisters(register, (ushort) rlen, 3);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            // Exponents are null after a failed exponent read; reading them again here lets the
            // counters recover without a full reinit.
            if (_counterExponents == null)
            {
                _counterExponents = ReadCounterExponents(3);
                if (_counterExponents == null)
                {
                    return null;
                }
            }

            var cv = ConvertT3Values(res, fase);

            ShowValues(cv, "C: ");

            cv = UpdateCounterValuesWithExponents(cv, fase);

            ShowValues(cv, "Cupd: ");

            return cv;
        }

        /// <summary>
        /// Scales each raw counter by 10 to the power of exponent + 3 and truncates toward zero
        /// when casting back to ulong. Example: raw 12345 with exponent -1 gives a factor of 10^2,
        /// so 1234500; with exponent -4 the factor is 10^-1, so 1234.5 becomes 1234.
        /// </summary>
        private ulong[] UpdateCounterValuesWithExponents(ulong[] cv, int nValues)
        {
            ulong[] ff = new ulong[nValues];

            for (int i = 0; i < nValues; i++)
            {
                // Needs _counterExponents to hold at least nValues entries; after a failed init
                // ReadEnergyCounters reads them again before coming here.
                int exponent = _counterExponents[i] + 3;

                // Exponent 0 gives a factor of 1000, and exponent -3 gives a factor of 1.
                double powof = Math.Pow(10, exponent);
                ff[i] = (ulong) (cv[i] * powof);
            }

            return ff;
        }

        /// <summary>
        /// Reads one register per counter as signed T2 values: four from ISKRA_WM3_METER_EXPONENT_T
        /// for the 3-phase model, or one from ISKRA_WM1_METER_EXPONENT_T otherwise. Because the
        /// choice depends on _modelType, it has to run after ReadModel. checkModelType is false, so
        /// it also runs during skip periods, and when the model is None it uses the 1-phase
        /// register.
        /// </summary>
        public short[]? ReadCounterExponents(int retries = 3)
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 4 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? fase : 1;
            var register = (_modelType == ModelType.Iskra3Phase)
                ? ISKRA_WM3_METER_EXPONENT_T
                : ISKRA_WM1_METER_EXPONENT_T;
            var res = ReadRegisters(register, (ushort) rlen, retries, checkModelType: false);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var exponents = ConvertT2Values(res, fase);
            ShowValues(exponents, "CtExp: ");

            return exponents;
        }

        /// <summary>
        /// Four T6 values, total first and then three phases, from eight registers for the 3-phase
        /// model; one value from two registers otherwise. T6 keeps the sign of negative values.
        /// </summary>
        public float[]? ReadActivePower()
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 4 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? (2 * fase) : (1 * 2);
            var res = ReadRegisters(ISKRA_WM_PMEAN_T, (ushort) rlen);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var fv = ConvertT6Values(res, fase);

            ShowValues(fv, "ActP: ");
            return fv;
        }

        /// <summary>
        /// Same register layout as ReadActivePower, decoded as T7 values.
        /// </summary>
        public float[]? ReadPowerFactor()
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 4 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? (2 * fase) : (1 * 2);
            var res = ReadRegisters(ISKRA_WM_PFMEAN_T, (ushort) rlen);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var fv = ConvertT7Values(res, fase);

            ShowValues(fv, "Fi: ");
            return fv;
        }


        /// <summary>
        /// Three T5 currents from six registers for the 3-phase model, or one from two registers
        /// otherwise. This is also the probe read used by ConnectionTestLoop.
        /// </summary>
        public float[]? ReadCurrents()
        {
            int fase = (_modelType == ModelType.Iskra3Phase) ? 3 : 1;
            int rlen = (_modelType == ModelType.Iskra3Phase) ? (2 * fase) : (1 * 2);
            var res = ReadRegisters(ISKRA_WM_IRMS_A, (ushort) rlen);

            if (res == null || res.Length != rlen)
            {
                return null;
            }

            var fv = ConvertT5Values(res, fase);

            ShowValues(fv, "I: ");
            return fv;
        }


        private void ShowValues<T>(T[] fv, string prefix)
        {
            if (!_debug)
            {
                return;
            }

            Console.Write(prefix + ": ");
            foreach (var f in fv)
            {
                Console.Write($"{f}, ");
            }

            Console.WriteLine();
        }

        /// <summary>
        /// The central read path shared by every measurement. With checkModelType true it first
        /// honours the skip countdown and refuses reads when no model was detected; with false it
        /// goes straight to the retry loop. It makes nRetries attempts, so a value of 0 or less
        /// makes none and counts as a failure. A full-length reply clears the error state. When
        /// every attempt fails, it sets _hasErrors and restarts the skip countdown, and the
        /// returned array may be null or a reply of the wrong length, so callers check the length
        /// too.
        /// </summary>
        private ushort[]? ReadRegisters(ushort start, ushort length, int nRetries = 2,
            bool checkModelType = true)
        {
            lock (_lockReadWrite)
            {
                if (checkModelType)
                {
                    if (_willSkipDueErrors)
                    {
                        _skipsDueErrors++;

                        if (_skipsDueErrors < MaxSkipsDueErrors)
                        {
                            return null;
                        }

                        _skipsDueErrors = 0;
                        _willSkipDueErrors = false;
                    }

                    if (_modelType == ModelType.None)
                    {
                        return null;
                    }
                }

                ushort[]? res = null;
                // Exceptions from timeouts or bad replies are swallowed per attempt; only the
                // final outcome changes the error state.
                while (nRetries-- > 0)
                {
                    try
                    {
                        res = _master!.ReadInputRegisters(_meterAddress, start, length);

                        if (_debug)
                        {
                            Console.Write($"res[{res.Length}], hex: ");
                            foreach (var v in res)
                            {
                                Console.Write("{0:X},", v);
                            }

                            Console.WriteLine();
                        }

                        // A reply of the wrong length counts as a failed attempt, and the loop
                        // tries again.
                        if ((res != null) && (res.Length == length))
                        {
                            _hasErrors = false;
                            _willSkipDueErrors = false;
                            _skipsDueErrors = 0;

                            return res;
                        }
                    }
                    catch
                    {
                        if (_debug)
                        {
                            Console.WriteLine($"meter at address  {_meterAddress} cant be read!");
                        }
                    }
                }

                _hasErrors = true;
                _willSkipDueErrors = true;
                _skipsDueErrors = 0;

                return res;
            }
        }

        /// <summary>
        /// Reinterprets each register as a signed 16-bit value, one register per value, so 0xFFFF
        /// becomes -1.
        /// </summary>
        public short[] ConvertT2Values(ushort[] res, int nValues)
        {
            short[] fv = new short[nValues];
            for (int i = 0; i < nValues; i++)
            {
                fv[i] = (short) res[i];
            }

            return fv;
        }


        /// <summary>
        /// Joins two registers per value into an unsigned 32-bit number with the first register as
        /// the high word. The bytes are laid out low word first for BitConverter, which gives that
        /// result on a little-endian host. Example: 0x0001, 0x0002 gives 0x00010002 = 65538.
        /// </summary>
        public ulong[] ConvertT3Values(ushort[] res, int nValues)
        {
            ulong[] fv = new ulong[nValues];
            for (int i = 0; i < nValues; i++)
            {
                byte[] buff = new byte[4];

                ushort val = res[2 * i];
                buff[3] = unchecked((byte) (val >> 8));
                buff[2] = unchecked((byte) (val & 0xFF));
                val = res[2 * i + 1];
                buff[1] = unchecked((byte) (val >> 8));
                buff[0] = unchecked((byte) (val & 0xFF));

                fv[i] = BitConverter.ToUInt32(buff, 0);
            }

            return fv;
        }

        /// <summary>
        /// Each value is an exponent byte followed by a 24-bit unsigned mantissa spread across two
        /// registers. The exponent is the first byte minus 256, and the result is mantissa ×
        /// 10^exponent. Example: 0xFE00, 0x0E10 gives exponent 254 - 256 = -2 and mantissa 0x000E10
        /// = 3600, so 36.
        /// </summary>
        private float[] ConvertT5Values(ushort[] res, int nValues)
        {
            float[] fv = new float[nValues];
            for (int i = 0; i < nValues; i++)
            {
                byte[] buff = new byte[4];

                ushort val = res[2 * i];
                buff[0] = unchecked((byte) (val >> 8));
                buff[1] = unchecked((byte) (val & 0xFF));
                val = res[2 * i + 1];
                buff[2] = unchecked((byte) (val >> 8));
                buff[3] = unchecked((byte) (val & 0xFF));

                uint v = (uint) buff[1] << 16;
                v |= (uint) buff[2] << 8;
                v |= buff[3];
                int e = buff[0] - 256;

                fv[i] = (float) (v * Math.Pow(10, e));
            }

            return fv;
        }

        /// <summary>
        /// Same layout as T5, but the 24-bit mantissa is signed. Shifting it left by 8 puts its top
        /// bit into the int sign bit, and dividing by 256 shifts it back while keeping the sign.
        /// Example: mantissa 0xFFFFFF becomes 0xFFFFFF00 = -256 and then -1; with exponent byte
        /// 0xFF the result is -1 × 10^-1 = -0.1.
        /// </summary>
        private float[] ConvertT6Values(ushort[] res, int nValues)
        {
            float[] fv = new float[nValues];
            for (int i = 0; i < nValues; i++)
            {
                byte[] buff = new byte[4];

                ushort val = res[2 * i];
                buff[0] = unchecked((byte) (val >> 8));
                buff[1] = unchecked((byte) (val & 0xFF));
                val = res[2 * i + 1];
                buff[2] = unchecked((byte) (val >> 8));
                buff[3] = unchecked((byte) (val & 0xFF));

                int v = (buff[1] << 16 | buff[2] << 8 | buff[3]) << 8;
                v /= 256;
                int e = buff[0] - 256;

                fv[i] = (float) (v * Math.Pow(10, e));
            }

            return fv;
        }


        /// <summary>
        /// Uses only the low 16 bits as the magnitude, negates it when the second byte is zero and
        /// divides by 10000; the first byte is ignored. Example: 0x0000, 0x2710 gives -10000 /
        /// 10000 = -1, while 0x0001, 0x2710 gives +1.
        /// </summary>
        public float[] ConvertT7Values(ushort[] res, int nValues)
        {
            float[] fv = new float[nValues];
            for (int i = 0; i < nValues; i++)
            {
                byte[] buff = new byte[4];

                ushort val = res[2 * i];
                buff[0] = unchecked((byte) (val >> 8));
                buff[1] = unchecked((byte) (val & 0xFF));
                val = res[2 * i + 1];
                buff[2] = unchecked((byte) (val >> 8));
                buff[3] = unchecked((byte) (val & 0xFF));

                int v = (buff[2] << 8 | buff[3]);

                if (buff[1] == 0)
                {
                    v = -v;
                }

                fv[i] = v / 10000.0f;
            }

            return fv;
        }

        #region IDriver

        public string GetDriverVersion()
        {
            return "N/A";
        }

        /// <summary>
        /// Null before any init has run, and empty after a failed serial read.
        /// </summary>
        public string GetSerialNumber()
        {
            return _serialNumber;
        }

        #endregion

        #region IEnergyMeter

        /// <summary>
        /// A failed or skipped read yields 0 with NoCommunication instead of an exception.
        /// </summary>
        public (float, DataQuality) GetFrequency()
        {
            float result;
            DataQuality quality;
            var res = ReadFrequency();
            if (res != null)
            {
                result = res.Value;
                quality = DataQuality.Good;
            }
            else
            {
                result = Zero;
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<float, DataQuality>(result, quality);
        }

        /// <summary>
        /// A 1-phase reading fills only the first phase and sets the others to zero.
        /// </summary>
        public (Phase3, DataQuality) GetVoltage()
        {
            Phase3 result;
            DataQuality quality;
            var res = ReadVoltages();
            if (res != null)
            {
                if (res.Length < 3)
                {
                    result = new Phase3(res[0], Zero, Zero);
                }
                else
                {
                    result = new Phase3(res[0], res[1], res[2]);
                }

                quality = DataQuality.Good;
            }
            else
            {
                result = default;
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<Phase3, DataQuality>(result, quality);
        }

        /// <summary>
        /// The fourth value is set to zero in both branches; a 1-phase reading fills only the first
        /// phase.
        /// </summary>
        public (Phase3N, DataQuality) GetCurrent()
        {
            Phase3N result;
            DataQuality quality;
            var res = ReadCurrents();
            if (res != null)
            {
                if (res.Length < 3)
                {
                    result = new Phase3N(res[0], Zero, Zero, Zero);
                }
                else
                {
                    result = new Phase3N(res[0], res[1], res[2], Zero);
                }

                quality = DataQuality.Good;
            }
            else
            {
                result = default;
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<Phase3N, DataQuality>(result, quality);
        }

        /// <summary>
        /// Registers come total first, then phases, so res[0] goes to the last constructor
        /// argument. A 1-phase value is used both as the first phase and as the total.
        /// </summary>
        public (Phase3Total, DataQuality) GetPowerFactor()
        {
            Phase3Total result;
            DataQuality quality;
            var res = ReadPowerFactor();
            if (res != null)
            {
                if (res.Length < 3)
                {
                    result = new Phase3Total(res[0], Zero, Zero, res[0]);
                }
                else
                {
                    result = new Phase3Total(res[1], res[2], res[3], res[0]);
                }

                quality = DataQuality.Good;
            }
            else
            {
                result = default;
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<Phase3Total, DataQuality>(result, quality);
        }

        /// <summary>
        /// Mapped like GetPowerFactor; only good readings are divided by 1000.
        /// </summary>
        public (Phase3Total, DataQuality) GetActivePower()
        {
            Phase3Total result;
            DataQuality quality;
            var res = ReadActivePower();
            if (res != null)
            {
                if (res.Length < 3)
                {
                    result = new Phase3Total(res[0], Zero, Zero, res[0]);
                }
                else
                {
                    result = new Phase3Total(res[1], res[2], res[3], res[0]);
                }

                result /= 1000f;
                quality = DataQuality.Good;
            }
            else
            {
                result = default;
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<Phase3Total, DataQuality>(result, quality);
        }

        /// <summary>
        /// Mapped like GetActivePower. On failure it returns the last good counters, or the default
        /// before the first success, marked NoCommunication, so after one good reading callers get
        /// a stale value rather than zeros.
        /// </summary>
        public (Phase3TotalUL, DataQuality) GetMeterValue()
        {
            DataQuality quality;
            var res = ReadEnergyCounters();
            if (res != null)
            {
                Phase3TotalUL? result;
                if (res.Length < 3)
                {
                    result = new Phase3TotalUL(res[0], 0, 0, res[0]);
                }
                else
                {
                    result = new Phase3TotalUL(res[1], res[2], res[3], res[0]);
                }

                quality = DataQuality.Good;
                _lastReadMeterValues = result.Value;
            }
            else
            {
                quality = DataQuality.NoCommunication;
            }

            return new ValueTuple<Phase3TotalUL, DataQuality>(_lastReadMeterValues, quality);
        }

        #endregion

        #region IDevice

        /// <summary>
        /// Edge-triggered: it returns an event only when _hasErrors has changed since the previous
        /// call, carrying the new state. Example: a failed init sets _hasErrors, so the first call
        /// returns a fault with true. Later calls return null until a good read clears the flag,
        /// which then yields one event with false.
        /// </summary>
        public InternalEvent? PollEvent()
        {
            if (_hasErrors == _hasErrorsOld)
            {
                return null;
            }

            _hasErrorsOld = _hasErrors;

            return new EvseFaultInternalEvent(_evseId, EvseFaultFlags.HardwareFault, _hasErrors);
        }

        public bool SaveMeterValue(bool force)
        {
            return true;
        }

        public bool SoftReset()
        {
            throw new NotImplementedException();
        }

        public bool HardReset()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IDriverTest

        /// <summary>
        /// Stops the probe loop, then closes this instance's port and disposes the shared stream
        /// and master. Clearing the static _master means the next CreateModbus call from any
        /// instance builds a fresh connection.
        /// </summary>
        public void Dispose()
        {
            _cancellationSource.Cancel();
            _port?.Close();
            _portStream?.Dispose();
            _master?.Dispose();
            _master = null;
        }

        #endregion

        #region PortStream

        /// <summary>
        /// Lets the NModbus RTU master use a SerialPort as its IStreamResource. The timeout
        /// properties pass straight through, so timeouts the master sets apply to the port itself.
        /// </summary>
        private class PortStream : IStreamResource
        {
            private readonly SerialPort _port;

            public PortStream(SerialPort port)
            {
                _port = port;
            }

            /// <summary>
            /// Disposing the stream also disposes the wrapped port.
            /// </summary>
            public void Dispose()
            {
                _port.Dispose();
            }

            public void DiscardInBuffer()
            {
                _port.DiscardInBuffer();
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                return _port.Read(buffer, offset, count);
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                _port.Write(buffer, offset, count);
            }

            /// <summary>
            /// -1 is the value SerialPort uses for an infinite timeout.
            /// </summary>
            public int InfiniteTimeout => -1;

            public int ReadTimeout
            {
                get => _port.ReadTimeout;
                set => _port.ReadTimeout = value;
            }

            public int WriteTimeout
            {
                get => _port.WriteTimeout;
                set => _port.WriteTimeout = value;
            }
        }

        #endregion
    }
}
