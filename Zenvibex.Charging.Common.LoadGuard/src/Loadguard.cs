/*
 * Watches a building load guard and turns its readings into callbacks, using one of two modes
 * chosen in the constructor from the power-management settings. For the Zenvibex type, UDP
 * messages are filtered to one device. A boot message with matching serial numbers fixes the peer
 * address. Later messages from that address go to the callbacks and are acknowledged, and a
 * periodic timer judges liveness from how many packets arrived. For other installed types, a
 * background thread polls a Modbus counter with a 500 ms pause between attempts, decodes the
 * configured registers into a MeasurementAllMsg and raises the same alive and dead callbacks.
 * Start and Stop pick the mode by the same settings test, and _isAlive is shared by the thread,
 * the timer and the UDP handler.
 */
using Zenvibex.Charging.Common.LoadGuard.Messages;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public class Loadguard
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// The bool returned by these handlers decides whether an acknowledgement is sent back over
        /// UDP; the Modbus path ignores the result of OnMeasurementAll.
        /// </summary>
        public Func<MeasurementAllMsg, bool> OnMeasurementAll;
        public Func<MeasurementCurrentMsg, bool> OnMeasurementCurrent;
        public Func<EnergyBufferMsg, bool> OnMeasurementEnergyBuffer;
        public Action<BootMsg> OnBoot;
        public Action<SystemAboutMsg> OnSystemAbout;
        /// <summary>
        /// Raised only on a change of state, so a dead event is always followed by an alive event
        /// before another dead one.
        /// </summary>
        public Action OnLoadGuardDead;
        public Action OnLoadGuardAlive;

        private ulong _loadGuardSerialNumber;
        private ulong _stationSerialNumber;
        /// <summary>
        /// Written by the Modbus thread, the check timer and Start; starts false, so the first
        /// successful read or busy timer window raises OnLoadGuardAlive.
        /// </summary>
        private bool _isAlive;
        /// <summary>
        /// Stays null until an accepted boot message, so every non-boot message is dropped before
        /// that.
        /// </summary>
        private IPAddress _allowedAddress;
        /// <summary>
        /// Counts accepted UDP packets since the last timer tick; the tick compares it with
        /// _rxPktCountThreshold and then resets it.
        /// </summary>
        private uint _rxPktCount;
        private const uint _rxPktCountThreshold = 2;

        /// <summary>
        /// Created disarmed (due time -1) and armed only by Start, so no liveness check runs before
        /// Start.
        /// </summary>
        private Timer _loadGuardCheckTimer;
        private const uint _timerDueTimeMs = 10000;
        private const uint _timerPeriodMs = 10000;
        private IUdpFramework _udpFramework;
        /// <summary>
        /// Makes the first accepted non-boot message trigger one RequestSystemAbout.
        /// </summary>
        private bool _isFirstMessage = true;

        private LoadGuardSettings _settings;
        public Loadguard(ulong loadGuardSerialNumber, ulong chargePointSerialNumber, IUdpFramework udpFramework)
        {
            _loadGuardSerialNumber = loadGuardSerialNumber;
            _stationSerialNumber = chargePointSerialNumber;

            // Settings are read once here; later changes to the provider do not switch the mode of
            // this instance.
            _settings = PowerManagement.Settings.PowerManagementSettingsProvider.Settings.BuildingPowerSupplyLimits.LoadGuard;
            // Any non-Zenvibex type uses the Modbus counter, but only if installed; the Zenvibex
            // branch subscribes to UDP even when IsInstalled is false.
            if (_settings.LoadGuardType != LoadGuardType.Zenvibex)
            {
                if (_settings.IsInstalled)
                {
                    StartLoadGuardCounterReader();
                }
            }
            else
            {
                _udpFramework = udpFramework;
                _udpFramework.MessageReceived += _udpFramework_MessageReceived;
                _loadGuardCheckTimer = new Timer(OnLoadGuardCheckTimerExpired, null, -1, -1);
            }
        }

        /// <summary>
        /// Polled at the top of each loop pass, so after Stop the thread ends within one read
        /// attempt plus the 500 ms pause.
        /// </summary>
        private bool _stopLoadGuardCounter;
        private IThreadWrapper _loadGuardCounterReader;
        private void StartLoadGuardCounterReader()
        {
            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            _loadGuardCounterReader = threadCreator.StartBackgroundThread("LoadGuardCounterReader", GetAndProcessLoadGuardCounterValues);
        }

        /// <summary>
        /// Runs on the background thread until _stopLoadGuardCounter is set; a configuration error
        /// returns at once and ends the thread.
        /// </summary>
        private void GetAndProcessLoadGuardCounterValues()
        {
            ModbusClient modbusClient = null;
            
            CounterInputSettingsList inputs;
            switch (_settings.LoadGuardType)
            {
                case LoadGuardType.Algodue_UEM80_4D:
                    inputs = LoadGuardCounterData.Algodue_UEM80_4D_Inputs();
                    break;
                case LoadGuardType.Algodue_UPM209:
                    inputs = LoadGuardCounterData.Algodue_UPM209_Inputs();
                    break;
                default:
                    inputs = _settings.CounterData.Inputs;
                    break;
            }

            // With no inputs, Min and Max below would throw, so the thread stops reading here.
            if (inputs.Count == 0)
            {
                _log.Error("Wrong counterIputs settings. Values will not be read.");
                return;
            }

            // All inputs are fetched in one block read, from the lowest start address up to the
            // end of the input at the highest start address.
            ushort minStartAddress = (ushort)inputs.Min(va => va.StartAddress);
            ushort maxStartAddress = (ushort)inputs.Max(va => va.StartAddress);

            CounterInputSetting maxRegisterValues = inputs.Where(va => va.StartAddress == maxStartAddress).First();
            // DataLength is in bytes and registers hold two, so the last input spans
            // NumberOfElements * DataLength / 2 registers; for inputs at 10 and 20 where the one
            // at 20 has 3 elements of 4 bytes, 20 + 6 - 10 + 1 = 17 registers.
            ushort nRegisters = (ushort)(maxStartAddress + maxRegisterValues.NumberOfElements * maxRegisterValues.DataLength / 2 - minStartAddress + 1);

            while(true)
            {
                if (_stopLoadGuardCounter)
                {
                    break;
                }

                try
                {
                    // A fresh client is built and connected on every pass and disconnected after
                    // it, so no connection is held between reads.
                    modbusClient = new ModbusClient((byte)1);
                    modbusClient.Timeout = 3000;
                    if (_settings.CounterData.Ip != "0.0.0.0")
                    {
                        modbusClient.SyncConnectWithTimeout(_settings.CounterData.Ip, (ushort)_settings.CounterData.Port);
                    }
                    else
                    {
                        if (_isAlive)
                        {
                            OnLoadGuardDead?.Invoke();
                            _isAlive = false;
                        }
                    }

                    // Being connected is enough to count as alive, even when no OnMeasurementAll
                    // handler is set and nothing is read.
                    if (modbusClient.Connected)
                    {
                        MeasurementAllMsg msg = new MeasurementAllMsg();

                        if (OnMeasurementAll != null)
                        {
                            List<string> errors = new List<string>();
                            byte[] responseData = null;
                            modbusClient.ReadInputRegister((ushort)1,
                                (byte)1,
                                minStartAddress, nRegisters, ref responseData);

                            foreach (CounterInputSetting input in inputs)
                            {
                                int dataLength = input.NumberOfElements * input.DataLength;
                                byte[] registerValues = new byte[dataLength];
                                // Register offsets are turned into byte offsets by doubling; an
                                // input at StartAddress 20 with minStartAddress 10 starts at byte
                                // 20 of the response.
                                Buffer.BlockCopy(responseData, (input.StartAddress - minStartAddress) *2, registerValues, 0, dataLength);
                                var values = GetValuesFromCounterResponse(registerValues, input);

                                // Failed inputs are collected rather than thrown at once, so one
                                // exception later names every failing type.
                                if (values == null)
                                {
                                    errors.Add(input.Type.ToString());
                                    continue;
                                }

                                switch (input.Type)
                                {
                                    case CounterInputSettingType.Voltage:
                                        msg.Voltage.L1 = values[0];
                                        msg.Voltage.L2 = values[1];
                                        msg.Voltage.L3 = values[2];
                                        break;
                                    case CounterInputSettingType.Current:
                                        msg.Current.L1 = values[0];
                                        msg.Current.L2 = values[1];
                                        msg.Current.L3 = values[2];
                                        // The fourth value, when the input has that many elements,
                                        // is the neutral current for Current and the total for
                                        // ActivePower.
                                        if (values.Length >= 4)
                                            msg.Current.N = values[3];
                                        break;
                                    case CounterInputSettingType.ActivePower:
                                        msg.ActivePower.L1 = values[0];
                                        msg.ActivePower.L2 = values[1];
                                        msg.ActivePower.L3 = values[2];
                                        if (values.Length >= 4)
                                            msg.ActivePower.Total = values[3];
                                        break;
                                    case CounterInputSettingType.Frequency:
                                        msg.Frequency = values[0];
                                        break;
                                    default:
                                        break;
                                }
                            }

                            // Throwing here skips OnMeasurementAll and lands in the catch, which
                            // marks the load guard dead.
                            if (errors.Count > 0)
                                throw new Exception("Errors reading counter (LoadGuard) for measurements: " + string.Join(", ", errors.ToArray()));

                            OnMeasurementAll(msg);
                        }
                        if (!_isAlive)
                        {
                            _isAlive = true;
                            OnLoadGuardAlive?.Invoke();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Connection and read failures alike end here; the loop keeps going and
                    // retries after the pause.
                    _log.Error(ex, "Error connecting to Counter");
                    if (_isAlive)
                    {
                        OnLoadGuardDead?.Invoke();
                        _isAlive = false;
                    }
                }
                // Disconnect errors are swallowed so a broken connection cannot end the polling
                // thread.
                try
                {
                    modbusClient.Disconnect();
                }
                catch { }
                modbusClient = null;
                Thread.Sleep(500); //throttle
            }
        }
        /// <summary>
        /// Decodes NumberOfElements values from the slice of one input and divides each by
        /// ScalingFactor; returns null only for null data.
        /// </summary>
        private float[] GetValuesFromCounterResponse(byte[] data, CounterInputSetting setting)
        {
            int n = setting.NumberOfElements;
            float[] result = new float[n];
            if (data == null)
            {
                return null;
            }

            for (int i = 0; i < n; ++i)
            {
                byte[] pointerPosition = null;
                float val;
                switch (setting.InputDataType)
                {
                    case CounterInputDataType.Int32:
                    case CounterInputDataType.Float:
                        int rs = i * setting.DataLength;
                        // Reverses the four bytes because BitConverter reads in host order; bytes
                        // 00 00 01 2C become 2C 01 00 00, giving Int32 300, and with ScalingFactor
                        // 10 the result is 30.
                        pointerPosition = new byte[] { data[rs + 3], data[rs + 2], data[rs + 1], data[rs] };
                        val = (setting.InputDataType == CounterInputDataType.Int32) ? BitConverter.ToInt32(pointerPosition, 0) : BitConverter.ToSingle(pointerPosition, 0);
                        break;
                    case CounterInputDataType.Int64:
                    case CounterInputDataType.Double:
                        rs = i * setting.DataLength;
                        pointerPosition = new byte[8];
                        for (int j = 0; j < 8; j++)
                        {
                            // Copies DataLength bytes in reverse and zero-fills the rest, so a
                            // value of fewer than 8 bytes is read as an unsigned-width integer in
                            // the low bytes.
                            pointerPosition[j] = (j < setting.DataLength) ? data[rs + (setting.DataLength - 1 - j)] : (byte)0;
                        }

                        val = (setting.InputDataType == CounterInputDataType.Int64) ? BitConverter.ToInt64(pointerPosition, 0) : (float)BitConverter.ToDouble(pointerPosition, 0);
                        break;
                    case CounterInputDataType.Int16:
                        pointerPosition = new byte[2];
                        // Int16 steps by 2 bytes per element regardless of DataLength, and is read
                        // as unsigned, so 0xFFFF gives 65535, not -1.
                        rs = i * 2;
                        Array.Copy(data, rs, pointerPosition, 0, 2);
                        Array.Reverse(pointerPosition);
                        val = BitConverter.ToUInt16(pointerPosition, 0);
                        break;
                    default:
                        val = 0;
                        break;
                }
                // Every type, integer ones included, ends as a float divided by ScalingFactor;
                // unknown types give 0.
                result[i] = val / setting.ScalingFactor;
            }
            return result;
        }

        /// <summary>
        /// Called by the UDP framework for each received message; builds at most one reply and
        /// sends it to the sender's peer.
        /// </summary>
        private void _udpFramework_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e == null)
                return;

            UdpFrameworkTxMsg txMsg = null;
            BootMsg bootMsg = e.Message as BootMsg;
            if (bootMsg != null)
            {
                // A boot is accepted only when both the station and load-guard serial numbers
                // match; a matching boot from a new address replaces _allowedAddress.
                if (bootMsg.ChargePointSerialNumber == _stationSerialNumber && bootMsg.ClientInfo.SerialNumber == _loadGuardSerialNumber)
                {
                    _allowedAddress = bootMsg.Peer.Address;
                    _rxPktCount++;
                    txMsg = new BootAckMsg(bootMsg.PacketTimeStamp, bootMsg.PacketNumber, _stationSerialNumber);
                    if (OnBoot != null)
                    {
                        OnBoot(bootMsg);
                    }
                }
            }
            else
            {
                // Only packets from the address of the last accepted boot count toward liveness
                // and reach the callbacks.
                if (_allowedAddress != null && _allowedAddress.Equals(e.Message.Peer.Address))
                {
                    _rxPktCount++;

                    if (e.Message is SystemAboutMsg)
                    {
                        var systemAboutMsg = (SystemAboutMsg)e.Message;

                        if (OnSystemAbout != null)
                        {
                            OnSystemAbout(systemAboutMsg);
                        }
                    }
                    else if (e.Message is MeasurementCurrentMsg)
                    {
                        bool status = false;
                        var measMsg = (MeasurementCurrentMsg)e.Message;
                        if (OnMeasurementCurrent != null)
                        {
                            status = OnMeasurementCurrent(measMsg);
                        }
                        // No handler or a false result means no acknowledgement, leaving the
                        // device unacknowledged for that packet.
                        if (status)
                        {
                            txMsg = new MeasurementCurrentAckMsg(measMsg.PacketTimeStamp, measMsg.PacketNumber);
                        }
                    }
                    else if (e.Message is MeasurementAllMsg)
                    {
                        bool status = false;
                        var measMsg = (MeasurementAllMsg)e.Message;
                        // Powers are divided by 1000 in place only when a handler exists, so 2500
                        // W reaches it as 2.5 kW.
                        if (OnMeasurementAll != null)
                        {
                            //convert from W to KW
                            measMsg.ActivePower.L1 = measMsg.ActivePower.L1 / 1000;
                            measMsg.ActivePower.L2 = measMsg.ActivePower.L2 / 1000;
                            measMsg.ActivePower.L3 = measMsg.ActivePower.L3 / 1000;
                            measMsg.ActivePower.Total = measMsg.ActivePower.Total / 1000;

                            measMsg.ReactivePower.L1 = measMsg.ReactivePower.L1 / 1000;
                            measMsg.ReactivePower.L2 = measMsg.ReactivePower.L2 / 1000;
                            measMsg.ReactivePower.L3 = measMsg.ReactivePower.L3 / 1000;
                            measMsg.ReactivePower.Total = measMsg.ReactivePower.Total / 1000;

                            measMsg.ApparentPower.L1 = measMsg.ApparentPower.L1 / 1000;
                            measMsg.ApparentPower.L2 = measMsg.ApparentPower.L2 / 1000;
                            measMsg.ApparentPower.L3 = measMsg.ApparentPower.L3 / 1000;
                            measMsg.ApparentPower.TotalAritmetic = measMsg.ApparentPower.TotalAritmetic / 1000;

                            status = OnMeasurementAll(measMsg);
                        }
                        if (status)
                        {
                            txMsg = new MeasurementAllAckMsg(measMsg.PacketTimeStamp, measMsg.PacketNumber);
                        }
                    }
                    else if (e.Message is EnergyBufferMsg)
                    {
                        bool status = false;
                        var measMsg = (EnergyBufferMsg)e.Message;
                        if (OnMeasurementEnergyBuffer != null)
                        {
                            for (int i = 0; i < measMsg.Energy.Length; i++)
                            {
                                measMsg.Energy[i].Forward = measMsg.Energy[i].Forward / 1000;
                                measMsg.Energy[i].Reverse = measMsg.Energy[i].Reverse / 1000;
                            }
                            status = OnMeasurementEnergyBuffer(measMsg);
                        }
                        if (status)
                        {
                            // The acknowledgement carries the entry count truncated to one byte,
                            // so 300 entries are acknowledged as 44.
                            var sizeToSend = Convert.ToByte((measMsg.Energy.Length & 0xFF));
                            txMsg = new EnergyBufferAckMsg(measMsg.PacketTimeStamp, sizeToSend);
                        }
                    }

                    // Runs after the first accepted non-boot message, not after the boot itself.
                    if (_isFirstMessage)
                    {
                        _isFirstMessage = false;
                        _udpFramework.RequestSystemAbout();
                    }
                }
            }

            if (txMsg != null)
            {
                txMsg.Peer = e.Message.Peer;
                _udpFramework.SendMessage(txMsg);
            }
        }

        /// <summary>
        /// In counter mode this only sets the flag; the thread exits on its own, and Start joins it
        /// before making a new one.
        /// </summary>
        public void Stop()
        {
            // This test also sends an uninstalled Zenvibex setup down the counter path, where only
            // the flag is set.
            if (!_settings.IsInstalled || _settings.LoadGuardType != LoadGuardType.Zenvibex)
            {
                _stopLoadGuardCounter = true;
            }
            else
            {
                _udpFramework.Stop();
                _loadGuardCheckTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Resets _isAlive so the next successful read or busy timer window raises OnLoadGuardAlive
        /// again.
        /// </summary>
        public void Start()
        {
            _isAlive = false;

            if (!_settings.IsInstalled || _settings.LoadGuardType != LoadGuardType.Zenvibex)
            {
                // After a Stop, the counter reader ends and a new one starts.
                if (_stopLoadGuardCounter && _settings.IsInstalled)
                {
                    // The reader is restarted only after a Stop; calling Start without a Stop
                    // leaves the thread from the constructor running.
                    _loadGuardCounterReader.Join();
                    _stopLoadGuardCounter = false;
                    StartLoadGuardCounterReader();
                }
                return;
            }

            // The packet count is reset before arming, so the first check after 10 s sees only
            // packets from this run.
            _udpFramework.Start();
            _rxPktCount = 0;
            _loadGuardCheckTimer.Change(_timerDueTimeMs, _timerPeriodMs);
        }

        /// <summary>
        /// Runs every 10 s and applies hysteresis: leaving alive needs fewer than 2 packets in a
        /// window, while becoming alive needs just 1.
        /// </summary>
        private void OnLoadGuardCheckTimerExpired(object obj)
        {
            if (_isAlive)
            {
                // An alive guard with 1 packet in the window goes dead; with 2 or more it stays
                // alive.
                if (_rxPktCount < _rxPktCountThreshold)
                {
                    _isAlive = false;
                    if (OnLoadGuardDead != null)
                    {
                        OnLoadGuardDead();
                    }
                }
            }
            else
            {
                if (_rxPktCount > 0)
                {
                    _isAlive = true;
                    OnLoadGuardAlive?.Invoke();
                }
            }

            // Reset on every tick, so each check judges only the last window.
            _rxPktCount = 0;
        }

        /// <summary>
        /// Does nothing unless a Zenvibex load guard is installed, since only that mode has a UDP
        /// framework.
        /// </summary>
        public void RequestSystemAbout()
        {
            if (!_settings.IsInstalled || _settings.LoadGuardType != LoadGuardType.Zenvibex)
            {
                return;
            }
            _udpFramework.RequestSystemAbout();
        }
    }
}
