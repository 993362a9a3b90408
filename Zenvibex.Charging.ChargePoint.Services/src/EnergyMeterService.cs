/*
 * Samples one EVSE's energy meter every second and turns the readings into session bookkeeping,
 * Modbus input registers, stored consumption and power records, and OCPP meter value messages. A
 * threading timer drives ReadMeasurements. That method copies the meter into a SessionData struct,
 * tracks session maxima, walks a Preparing, Charging, Finishing state machine, and queues
 * overcurrent, current-detected, energy-limit and time-limit events. StartSession replaces the
 * whole struct and starts the consumption, power and sampled-send timers. StopSession stops the
 * sampled and consumption timers, writes a final consumption record and zeroes the session
 * registers. Every access to the struct goes through _sessionDataLock, and the send path works on
 * a copy taken under it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Comm.Vendor;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// The System.Threading.Timer callbacks run on pool threads, so readouts and sends can overlap
    /// with the public getters, setters and session calls made from other threads.
    /// </summary>
    internal class EnergyMeterService : IEnergyMeterService, IDisposable
    {
        /// <summary>
        /// Phase current in amperes that counts as the vehicle drawing power, compared against the
        /// highest of the three phases. Exceeding it moves Preparing to Charging and refreshes
        /// LastDetectedCurrent while Charging, and it must be exceeded before any overcurrent check
        /// runs.
        /// </summary>
        private const float ConsumptionDetectedThresholdAmperes = 1.0f;
        /// <summary>
        /// Period of the meter readout timer and the time base for overcurrent intervals: an
        /// OvercurrentSettings.Interval of 5 means 5 × 1000 = 5000 ms above its limit before the
        /// rule fires.
        /// </summary>
        private const int EnergyMeterSamplingIntervalMs = 1000; // 1 second

        /// <summary>
        /// StopSession sets NoSession and StartSession sets Preparing; Charging and Finishing are
        /// reached only from readings in ReadMeasurements. Finishing is left only through
        /// StopSession or a new StartSession.
        /// </summary>
        private enum State
        {
            NoSession,
            Preparing,
            Charging,
            Finishing
        }

        /// <summary>
        /// All per-session state is a value type, so StartSession resets every field with one
        /// assignment and SendMeasurements can take a private copy under the lock. Fields are
        /// changed in place through the _sessionData field, never through a copy.
        /// </summary>
        private struct SessionData
        {
            /// <summary>
            /// Null outside a session; consumption records and meter value messages carry it, and
            /// StorePower records zero power while it is null.
            /// </summary>
            public long? SessionId;
            public int ConnectorId;
            public State State;
            /// <summary>
            /// Meter register passed to StartSession. Each readout subtracts it to get session
            /// energy, and the Ixsatec energy measurand subtracts its total.
            /// </summary>
            public Phase3TotalUL StartMeterValue;
            /// <summary>
            /// Meter register at the last consumption record. StoreConsumption stores the
            /// difference to the latest sample and then moves this forward, so consecutive records
            /// do not overlap.
            /// </summary>
            public Phase3TotalUL LastMeterValue;
            public DateTime StartTime;
            /// <summary>
            /// Time of the latest readout with current above the threshold. Charging turns to
            /// Finishing once this is more than CompletePausedAfter old.
            /// </summary>
            public DateTime LastDetectedCurrent;
            public EnergyMeterSample EnergyMeterSample;
            /// <summary>
            /// Running maxima of total active power and of the highest phase current, updated on
            /// every readout and reset to zero only when StartSession replaces the struct.
            /// </summary>
            public float MaxSessionPower;
            public float MaxSessionCurrent;
            public bool IsVehicleResponsive;
            public int? BackendTransactionId;
            /// <summary>
            /// Energy cap in kWh, compared with session energy on each readout. It is cleared after
            /// the limit event is queued, so that event is raised once.
            /// </summary>
            public float? MaxEnergyConsumptionKWh;
            /// <summary>
            /// Planned energy from StartSession, 0 when none was given. It is published to Modbus
            /// only while Charging.
            /// </summary>
            public float PlannedConsumption;
            /// <summary>
            /// Sent as CurrentOffered in each sample; 0 is used while no limit has been set.
            /// </summary>
            public float? CurrentLimit;
            public TimeSpan? DurationLimit;
        }



        /// <summary>
        /// Guards every read and write of _sessionData. The readout, store and send callbacks and
        /// all public members take it.
        /// </summary>
        private readonly object _sessionDataLock = new object();
        /// <summary>
        /// How long Charging may stay at or below the current threshold before turning to
        /// Finishing. If the last current above 1 A was at time t, the first low readout later than
        /// t + 30 s switches the state.
        /// </summary>
        private static readonly TimeSpan CompletePausedAfter = TimeSpan.FromSeconds(30);

        private readonly ILogger _log;
        private readonly ChargePointSettings _settings;
        private readonly DriverCollection _drivers;
        private readonly ICommHandler _commHandler;
        private readonly IPowerManagementService _pms;
        private readonly int _evseId;
        private readonly IInternalEventQueueAccess _internalEventQueue;

        private readonly IEnergyMeter _energyMeter;
        private readonly ITemperatureSensor _temperatureSensor;

        private readonly IModbusServer _modbus;
        private readonly FrequencyMonitor _frequencyMonitor;
        private readonly IEnergyConsumptionRepository _energyConsumptionRepository;
        private readonly IPowerRepository _powerRepository;

        /// <summary>
        /// Fires every 1000 ms from construction until Dispose, with or without a session, so
        /// Modbus live values and the frequency check keep updating between sessions.
        /// </summary>
        private readonly Timer _energyMeterTimer;
        /// <summary>
        /// Both store timers are started only by StartSession. The consumption timer is stopped by
        /// StopSession, but the power timer only by Dispose, so power records continue, with zero
        /// power, after a session ends.
        /// </summary>
        private readonly AlignedTimer _consumptionStoreTimer;
        private readonly AlignedTimer _powerStoreTimer;

        /// <summary>
        /// Sends the configured sampled measurands. StartSession starts it with no delay when the
        /// sampled interval is positive, and StopSession stops it.
        /// </summary>
        private readonly Timer _ocppSampledTimer;
        /// <summary>
        /// Sends aligned measurands for the life of the service. The constructor starts it only
        /// when the aligned interval is positive.
        /// </summary>
        private readonly AlignedTimer _ocppAlignedTimer;

        /// <summary>
        /// Read once from settings. It switches the Energy_Active_Import_Register measurand from
        /// the absolute register in Wh to session energy in kWh.
        /// </summary>
        private readonly bool _isIxsatec;
        /// <summary>
        /// Per-EVSE switch for the software overcurrent check in ReadMeasurements.
        /// </summary>
        private readonly bool _checkOvercurrent;
        /// <summary>
        /// Modbus input registers for this EVSE, picked in the constructor from one of two register
        /// blocks by EVSE id.
        /// </summary>
        private readonly InputRegister _mbusFrequency;
        private readonly InputRegister _mbusVoltage;
        private readonly InputRegister _mbusCurrent;
        private readonly InputRegister _mbusActivePower;
        private readonly InputRegister _mbusPowerFactor;
        private readonly InputRegister _mbusImportedActiveEnergy;
        private readonly InputRegister _mbusSessionDuration;
        private readonly InputRegister _mbusSessionId;
        private readonly InputRegister _mbusEVMaxPower;
        private readonly InputRegister _mbusEVPlannedEnergy;
        private readonly InputRegister _mbusEVMaxCurrent;
        private readonly InputRegister _mbusMeterValue;

        /// <summary>
        /// Overcurrent rules sorted ascending by Limit, so the first entry is the lowest threshold.
        /// Each rule keeps its own running stopwatch in NextTime across readouts, and that
        /// stopwatch is cleared whenever the rule's condition lapses.
        /// </summary>
        private readonly OvercurrentSettings[] _overcurrent;

        private SessionData _sessionData;
        /// <summary>
        /// When true, the next Preparing to Charging change queues one CurrentDetectedInternalEvent
        /// and clears the flag. It starts true, is set again by ReportWhenConsumptionDetected and
        /// is cleared by StopSession; StartSession leaves it as it is.
        /// </summary>
        private volatile bool _reportWhenConsumptionDetected = true;


        public TimeSpan MeasurementInterval => TimeSpan.FromMilliseconds(EnergyMeterSamplingIntervalMs);

        /// <summary>
        /// False until the first StartSession, which sets it to true.
        /// </summary>
        public bool IsVehicleResponsive
        {
            get { lock (_sessionDataLock) { return _sessionData.IsVehicleResponsive; } }
        }

        public EnergyMeterService(int evseId, ICommHandler commHandler, IPowerManagementService pmService, IInternalEventQueueAccess internalEventQueue, IEnergyMeter energyMeter, ITemperatureSensor temperatureSensor, IModbusServer modbus, FrequencyMonitor frequencyMonitor, IEnergyConsumptionRepository energyConsumptionRepository, IPowerRepository powerRepository)
        {
            // Settings are read once here; per-EVSE values come from the entry matching evseId.
            var settings = ChargePointSettingsProvider.Settings;
            var evseSettings = settings.Evses.GetEvseById(evseId);

            _log = LoggerFactory.CreateLogger($"EnergyMeterService evse{evseId}");
            _settings = settings;
            _drivers = DriverProvider.Instance;
            _commHandler = commHandler;
            _pms = pmService;
            _evseId = evseId;
            _internalEventQueue = internalEventQueue;
            _energyMeter = energyMeter;
            _temperatureSensor = temperatureSensor;
            _modbus = modbus;
            _frequencyMonitor = frequencyMonitor;
            _energyConsumptionRepository = energyConsumptionRepository;
            _powerRepository = powerRepository;

            // All timer callbacks are wired here, but only the readout timer is started in the
            // constructor; the store and sampled timers wait for StartSession.
            _energyMeterTimer = new Timer(ReadMeasurements);
            _consumptionStoreTimer = new AlignedTimer(StoreConsumption);
            _powerStoreTimer = new AlignedTimer(StorePower);

            _ocppSampledTimer = new Timer(SendSampledMeasurements);
            _ocppAlignedTimer = new AlignedTimer(SendAlignedMeasurements);

            _checkOvercurrent = evseSettings.SWOvercurrentProtectionEnabled;
            _isIxsatec = settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.Ixsatec);
            // Sorting ascending makes the first entry the lowest limit, which ReadMeasurements
            // uses as a quick pre-check before walking the whole array.
            _overcurrent = evseSettings.Overcurrent.ToList().OrderBy(x => x.Limit).ToArray();
            // Start periodic energy meter readout
            _ = _energyMeterTimer.Change(EnergyMeterSamplingIntervalMs, EnergyMeterSamplingIntervalMs);

            // EVSE 1 uses the first register block; any other EVSE id maps to the second block.
            if (_evseId == 1)
            {
                _mbusFrequency = InputRegister.Rxx006;
                _mbusVoltage = InputRegister.Rxx008;
                _mbusCurrent = InputRegister.Rxx014;
                _mbusActivePower = InputRegister.Rxx020;
                _mbusPowerFactor = InputRegister.Rxx028;
                _mbusImportedActiveEnergy = InputRegister.Rxx030;
                _mbusSessionDuration = InputRegister.Rxx032;
                _mbusSessionId = InputRegister.Rxx040;
                _mbusEVMaxPower = InputRegister.Rxx044;
                _mbusEVPlannedEnergy = InputRegister.Rxx046;
                _mbusEVMaxCurrent = InputRegister.Rxx002;
                _mbusMeterValue = InputRegister.Rxx048;
            }
            else
            {
                _mbusFrequency = InputRegister.Rxx106;
                _mbusVoltage = InputRegister.Rxx108;
                _mbusCurrent = InputRegister.Rxx114;
                _mbusActivePower = InputRegister.Rxx120;
                _mbusPowerFactor = InputRegister.Rxx128;
                _mbusImportedActiveEnergy = InputRegister.Rxx130;
                _mbusSessionDuration = InputRegister.Rxx132;
                _mbusSessionId = InputRegister.Rxx140;
                _mbusEVMaxPower = InputRegister.Rxx144;
                _mbusEVPlannedEnergy = InputRegister.Rxx146;
                _mbusEVMaxCurrent = InputRegister.Rxx102;
                _mbusMeterValue = InputRegister.Rxx148;
            }

            var ocppAlignedInterval = settings.CentralSystem.Client.MeterValues.AlignedDataInterval;
            // A zero or negative aligned interval leaves clock-aligned sending off for the life of
            // the service.
            if (ocppAlignedInterval > TimeSpan.Zero)
            {
                _ocppAlignedTimer.Start(ocppAlignedInterval);
            }
        }

        /// <summary>
        /// The finalizer passes false, which returns at once; the timers are released only through
        /// Dispose().
        /// </summary>
        ~EnergyMeterService()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops each timer before disposing it, the send and store timers first and the meter
        /// readout timer last.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _ocppAlignedTimer.Stop();
            _ocppAlignedTimer.Dispose();

            _ = _ocppSampledTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _ocppSampledTimer.Dispose();

            _powerStoreTimer.Stop();
            _powerStoreTimer.Dispose();
            _consumptionStoreTimer.Stop();
            _consumptionStoreTimer.Dispose();

            _ = _energyMeterTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _energyMeterTimer.Dispose();
        }

        /// <summary>
        /// Returns the sample stored by the latest ReadMeasurements, read under the lock.
        /// </summary>
        public EnergyMeterSample GetSample()
        {
            lock (_sessionDataLock) { return _sessionData.EnergyMeterSample; }
        }

        public Phase3TotalUL GetStartMeterValue()
        {
            lock (_sessionDataLock) { return _sessionData.StartMeterValue; }
        }

        public float GetMaxSessionPower()
        {
            lock (_sessionDataLock) { return _sessionData.MaxSessionPower; }
        }

        public float GetMaxSessionCurrent()
        {
            lock (_sessionDataLock) { return _sessionData.MaxSessionCurrent; }
        }

        /// <summary>
        /// Arms the one-time CurrentDetectedInternalEvent for the next time a Preparing session
        /// first draws more than 1 A.
        /// </summary>
        public void ReportWhenConsumptionDetected()
        {
            lock (_sessionDataLock) { _reportWhenConsumptionDetected = true; }
        }

        /// <summary>
        /// Send sampled values to backend with 'Sample.Periodic' context.
        /// </summary>
        public void SendMeasurements()
        {
            SendSampledMeasurements(null);
        }

        /// <summary>
        /// These setters change only the current struct. StartSession replaces it and resets these
        /// fields, so values set before a session starts are lost and must be set afterwards.
        /// </summary>
        public void SetBackendTransactionId(int backendTransactionId)
        {
            lock (_sessionDataLock) { _sessionData.BackendTransactionId = backendTransactionId; }
        }

        /// <summary>
        /// The limit is in kWh and is compared against session energy on each readout.
        /// </summary>
        public void SetEnergyLimitKWh(float maxEnergyConsumptionKWh)
        {
            lock (_sessionDataLock) { _sessionData.MaxEnergyConsumptionKWh = maxEnergyConsumptionKWh; }
        }

        /// <summary>
        /// Measured from StartTime. Once the limit has passed, each readout queues a
        /// SessionTimeLimitReachedInternalEvent for as long as the limit stays set.
        /// </summary>
        public void SetDurationLimit(TimeSpan durationLimit)
        {
            lock (_sessionDataLock) { _sessionData.DurationLimit = durationLimit; }
        }

        public void SetCurrentLimit(float current)
        {
            lock (_sessionDataLock) { _sessionData.CurrentLimit = current; }
        }
        /// <summary>
        /// Reading first makes the message carry a fresh sample rather than one up to a second old.
        /// </summary>
        public void ReadAndSendMeasurements()
        {
            ReadMeasurements(null);
            SendSampledMeasurements(null);
        }

        /// <summary>
        /// Order matters. The struct is reset under the lock, then one readout fills
        /// EnergyMeterSample and the Modbus registers, and only then do the store and send timers
        /// start, so their first callbacks see a real reading instead of the default sample.
        /// </summary>
        public void StartSession(long chargingSessionId, int connectorId, Phase3TotalUL meterValueAtStart, float? plannedConsumption)
        {
            var ocppSampledInterval = _settings.CentralSystem.Client.MeterValues.SampledDataInterval;

            lock (_sessionDataLock)
            {
                // Replacing the whole struct resets the maxima, the last sample,
                // LastDetectedCurrent and all limits. LastMeterValue starts at the start reading,
                // so the first consumption record covers the energy used since session start.
                _sessionData = new SessionData {
                    SessionId = chargingSessionId,
                    ConnectorId = connectorId,
                    State = State.Preparing, // wait for sufficient amps
                    StartTime = DateTime.UtcNow,
                    StartMeterValue = meterValueAtStart,
                    LastMeterValue = meterValueAtStart,
                    IsVehicleResponsive = true,
                    BackendTransactionId = default,
                    PlannedConsumption = plannedConsumption ?? 0,
                    MaxEnergyConsumptionKWh = default,
                    CurrentLimit = default,
                    DurationLimit = default
                };
            }

            // Read meter values once
            ReadMeasurements(null);

            // Consumption records use the configured session interval; power records use
            // Const.PowerInterval.
            _consumptionStoreTimer.Start(_settings.Session.EnergyConsumptionStoreInterval);
            _powerStoreTimer.Start(Const.PowerInterval);

            // Start sending sampled meter values
            if (ocppSampledInterval > TimeSpan.Zero)
                _ = _ocppSampledTimer.Change(TimeSpan.Zero, ocppSampledInterval);
        }

        /// <summary>
        /// The sampled and consumption timers are stopped first, and the session id is cleared only
        /// after the final consumption record has been written with it.
        /// </summary>
        public void StopSession()
        {
            _ = _ocppSampledTimer.Change(Timeout.Infinite, Timeout.Infinite);

            _consumptionStoreTimer.Stop();

            lock (_sessionDataLock)
            {
                // Final consumption record, flushed from inside the lock; Monitor locks are
                // reentrant, so the nested lock in StoreConsumption does not deadlock. SessionId
                // is still set at this point, so this record carries the session id.
                StoreConsumption(DateTime.UtcNow);

                _sessionData.SessionId = null;
                _sessionData.State = State.NoSession;
                _reportWhenConsumptionDetected = false;
            }

            // Zeroes the session registers at once instead of waiting for the next readout, which
            // would also zero them because the state is no longer Charging. The writes are made
            // while holding the server's InputLock.
            lock (_modbus.InputLock)
            {
                _modbus.SetInput(_mbusImportedActiveEnergy, 0.0f);
                _modbus.SetInput(_mbusSessionDuration, TimeSpan.Zero);
                _modbus.SetInput(_mbusSessionId, 0L);
                _modbus.SetInput(_mbusEVMaxPower, 0.0f);
                _modbus.SetInput(_mbusEVPlannedEnergy, 0.0f);
                _modbus.SetInput(_mbusEVMaxCurrent, 0.0f);
            }
        }


        /// <summary>
        /// Reads the meter directly rather than the stored sample, and drops the data quality that
        /// comes with the reading.
        /// </summary>
        public Phase3 GetVoltages()
        {
            return _energyMeter.GetVoltage().Item1;
        }

        /// <summary>
        /// Runs from the readout timer and directly from StartSession and ReadAndSendMeasurements.
        /// The six meter reads happen outside the lock. Everything that depends on session state
        /// happens inside it, in this order: sample, maxima, overcurrent, state machine, energy and
        /// time limits, frequency check, Modbus.
        /// </summary>
        private void ReadMeasurements(object state)
        {
            // Each reading comes with a data quality. Only the frequency quality is used, and it
            // is passed on to the frequency monitor.
            var (activePower, activePowerDataQuality) = _energyMeter.GetActivePower();
            var (current, currentDataQuality) = _energyMeter.GetCurrent();
            var (frequency, frequencyDataQuality) = _energyMeter.GetFrequency();
            var (powerFactor, powerFactorDataQuality) = _energyMeter.GetPowerFactor();
            var (voltage, voltageDataQuality) = _energyMeter.GetVoltage();
            var (meterValue, meterValueDataQuality) = _energyMeter.GetMeterValue();

            lock (_sessionDataLock)
            {
                var now = DateTime.UtcNow;

                // Session energy is the current register minus the start register. Dividing by
                // 1,000,000 gives kWh, in line with the mWh unit noted in SendMeasurements; for
                // example, a delta of 2,500,000 becomes 2.5.
                var consumedMeterValueSinceSessionStart = meterValue - _sessionData.StartMeterValue;
                var consumedEnergySinceSessionStart = new Phase3Total(
                    consumedMeterValueSinceSessionStart.L1 / 1000000.0f,
                    consumedMeterValueSinceSessionStart.L2 / 1000000.0f,
                    consumedMeterValueSinceSessionStart.L3 / 1000000.0f,
                    consumedMeterValueSinceSessionStart.Total / 1000000.0f);

                var sample = new EnergyMeterSample {
                    Timestamp = now,
                    ActivePower = activePower,
                    ConsumedEnergy = consumedEnergySinceSessionStart,
                    Current = current,
                    Frequency = frequency,
                    CurrentOffered = _sessionData.CurrentLimit ?? 0.0f,
                    PowerFactor = powerFactor,
                    Voltage = voltage,
                    MeterValue = meterValue
                };

                _sessionData.EnergyMeterSample = sample;

                var prevMaxSessionPower = _sessionData.MaxSessionPower;
                var prevMaxSessionCurrent = _sessionData.MaxSessionCurrent;
                // The highest of the three phase currents drives the threshold, overcurrent and
                // Charging checks below.
                var sampleMaxCurrent = Utils.Max(sample.Current.L1, sample.Current.L2, sample.Current.L3);
                _sessionData.MaxSessionPower = Math.Max(prevMaxSessionPower, sample.ActivePower.Total);
                _sessionData.MaxSessionCurrent = Utils.Max(prevMaxSessionCurrent, sampleMaxCurrent);

                // Check overcurrent
                if (_checkOvercurrent && (_sessionData.State == State.Charging || _sessionData.State == State.Finishing))
                {
                    // Overcurrent is checked only while Charging or Finishing and only while the
                    // car draws more than 1 A. At or below that current, the rule clocks are left
                    // untouched.
                    if (sampleMaxCurrent > ConsumptionDetectedThresholdAmperes)
                    {
                        // Limits are percentages of the connector's last charging current target.
                        // For example, a 20 A target with rules at 110 and 150 gives thresholds of
                        // 22 A and 30 A.
                        var measuredTp = _drivers.ConnectorsController.GetConnector(_sessionData.ConnectorId).LastChargingCurrentTarget;
                        if (sampleMaxCurrent > measuredTp * _overcurrent[0].Limit / 100)     // Fast calc on first value from the ascending array with limits
                        {
                            int limit = 0, interval = 0;

                            // A rule above its threshold starts a stopwatch on its first exceeding
                            // readout and fires once that stopwatch has run for Interval × 1000
                            // ms; a rule no longer exceeded has its stopwatch cleared. With the
                            // example rules, 25 A runs only the 110 clock while the 150 clock
                            // stays cleared. If several rules fire on the same readout, the last
                            // one in ascending order, the highest limit, is reported.
                            foreach (var o in _overcurrent)
                            {
                                if (sampleMaxCurrent > measuredTp * o.Limit / 100)
                                {
                                    if (o.NextTime == null)
                                    {
                                        o.NextTime = new Stopwatch();
                                        o.NextTime.Start();
                                    }
                                    else if (o.NextTime.ElapsedMilliseconds >= o.Interval * EnergyMeterSamplingIntervalMs)
                                    {
                                        limit = o.Limit;
                                        interval = o.Interval;
                                        o.NextTime.Reset(); // in case of unsuccesfull fired solution
                                    }
                                }
                                else
                                    o.NextTime = null;
                            }

                            // After any rule fires, every clock restarts, so the next report needs
                            // a full interval of excess again.
                            if (limit > 0)// Over limit test
                            {
                                foreach (var o in _overcurrent) // Restart clocks for all overcurrents
                                    o.NextTime = null;

                                var eventMessage = $"setpoint {measuredTp}A, car current {sampleMaxCurrent:F1}A, exceeded {limit}% for {interval}s";
                                _log.Warn("OverCurrentFailure: " + eventMessage);
                                _internalEventQueue.Enqueue(new OvercurrentDetectedInternalEvent(_evseId, eventMessage));
                            }
                        }
                        else
                        {
                            // Below the lowest threshold, every rule's clock is cleared.
                            foreach (var o in _overcurrent)
                                o.NextTime = null;
                        }
                    }
                }

                // NoSession and Finishing have no case here; they change only through StartSession
                // or StopSession.
                switch (_sessionData.State)
                {
                    case State.Preparing:
                        // The first readout above 1 A moves the session to Charging and clears
                        // every overcurrent clock, so none carries over from an earlier session.
                        if (sampleMaxCurrent > ConsumptionDetectedThresholdAmperes)
                        {
                            _sessionData.State = State.Charging;
                            _sessionData.LastDetectedCurrent = now;

                            foreach (var o in _overcurrent)
                                o.NextTime = null;

                            if (_reportWhenConsumptionDetected)
                            {
                                _reportWhenConsumptionDetected = false;
                                _internalEventQueue.Enqueue(new CurrentDetectedInternalEvent(_evseId, sampleMaxCurrent));
                            }
                        }

                        break;

                    case State.Charging:
                        // Any readout above 1 A keeps Charging alive by refreshing
                        // LastDetectedCurrent.
                        if (sampleMaxCurrent > ConsumptionDetectedThresholdAmperes)
                        {
                            _sessionData.LastDetectedCurrent = now;
                            break;
                        }

                        // LastDetectedCurrent is also set on the change from Preparing, so the
                        // first low sample in Charging starts the pause window too.
                        if (_sessionData.LastDetectedCurrent >= now - CompletePausedAfter)
                        {
                            break;
                        }

                        // Charging becomes Finishing after more than 30 s without current above
                        // the threshold.
                        _sessionData.State = State.Finishing;

                        // Send Ixsatec complete only if Charging - so if already in Finishing, send it only once
                        if (_settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.Ixsatec))
                        {
                            _commHandler.SendAsync(new DataTransferCall { Request = IxsatecComplete.GenerateRequest(_sessionData.ConnectorId, now) });
                        }

                        break;
                }

                // Both sides of the comparison are in kWh. The Ixsatec limit message goes out only
                // while Charging, with 0 if no backend transaction id was set, but the internal
                // event is queued in any state. Clearing the limit keeps the event from repeating
                // on later readouts.
                if (_sessionData.MaxEnergyConsumptionKWh.HasValue && consumedEnergySinceSessionStart.Total >= _sessionData.MaxEnergyConsumptionKWh.Value)
                {
                    if (_settings.CentralSystem.VendorMessages.Contains(VendorMessageEnum.Ixsatec))
                    {
                        if (_sessionData.State == State.Charging)
                        {
                            _commHandler.SendAsync(new DataTransferCall { Request = IxsatecLimitReached.GenerateRequest(_sessionData.BackendTransactionId.GetValueOrDefault(), _sessionData.ConnectorId) });
                        }
                    }

                    _internalEventQueue.Enqueue(new EnergyLimitReachedInternalEvent(_sessionData.ConnectorId));
                    _sessionData.MaxEnergyConsumptionKWh = null;
                }

                // Compares the UTC clock with the UTC StartTime plus the limit.
                if (_sessionData.DurationLimit.HasValue && DateTime.UtcNow > _sessionData.StartTime.Add(_sessionData.DurationLimit.Value))
                {
                    _internalEventQueue.Enqueue(new SessionTimeLimitReachedInternalEvent(_sessionData.ConnectorId));
                }
                // The frequency monitor is optional; a null monitor skips the check.
                _frequencyMonitor?.CheckFrequency(frequency, frequencyDataQuality);

                // Live values are published on every readout, whatever the session state.
                _modbus.SetInput(_mbusFrequency, frequency);
                _modbus.SetInput(_mbusVoltage, voltage);
                _modbus.SetInput(_mbusCurrent, new Phase3(current));
                _modbus.SetInput(_mbusActivePower, activePower);
                _modbus.SetInput(_mbusPowerFactor, powerFactor.Total);
                _modbus.SetInput(_mbusMeterValue, meterValue.Total);

                // Session registers show values only while Charging. In Preparing, Finishing and
                // NoSession they read zero, so a finished session's totals disappear from Modbus
                // once the state leaves Charging.
                if (_sessionData.State == State.Charging)
                {
                    _modbus.SetInput(_mbusImportedActiveEnergy, consumedEnergySinceSessionStart.Total);
                    _modbus.SetInput(_mbusSessionDuration, now - _sessionData.StartTime);
                    _modbus.SetInput(_mbusSessionId, _sessionData.SessionId ?? 0L);
                    _modbus.SetInput(_mbusEVMaxPower, _sessionData.MaxSessionPower);
                    _modbus.SetInput(_mbusEVPlannedEnergy, _sessionData.PlannedConsumption);
                    _modbus.SetInput(_mbusEVMaxCurrent, _sessionData.MaxSessionCurrent);
                }
                else
                {
                    _modbus.SetInput(_mbusImportedActiveEnergy, 0.0f);
                    _modbus.SetInput(_mbusSessionDuration, TimeSpan.Zero);
                    _modbus.SetInput(_mbusSessionId, 0L);
                    _modbus.SetInput(_mbusEVMaxPower, 0.0f);
                    _modbus.SetInput(_mbusEVPlannedEnergy, 0.0f);
                    _modbus.SetInput(_mbusEVMaxCurrent, 0.0f);
                }
            }
        }

        /// <summary>
        /// Records the energy used since the previous record, from LastMeterValue to the latest
        /// sample, and advances LastMeterValue under the lock. For example, totals of 5,000,000 and
        /// 7,500,000 give a TotalConsumption of 2.5. The repository call runs outside the lock.
        /// </summary>
        private void StoreConsumption(DateTime time)
        {
            EnergyConsumption energyConsumption;
            lock (_sessionDataLock)
            {
                var start = _sessionData.LastMeterValue;
                var end = _sessionData.EnergyMeterSample.MeterValue;
                energyConsumption = new EnergyConsumption {
                    Timestamp = time,
                    PhaseL1Consumption = (end.L1 - start.L1) / 1000000.0f,
                    PhaseL2Consumption = (end.L2 - start.L2) / 1000000.0f,
                    PhaseL3Consumption = (end.L3 - start.L3) / 1000000.0f,
                    TotalConsumption = (end.Total - start.Total) / 1000000.0f,
                    ChargingSessionId = _sessionData.SessionId,
                    ConnectorId = _sessionData.ConnectorId
                };
                _sessionData.LastMeterValue = end;
            }

            // A failed save is logged and not retried. LastMeterValue has already moved on, so
            // that interval's energy is not added to the next record.
            try
            {
                _energyConsumptionRepository.SaveConsumptionSample(energyConsumption);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "Could not save latest energy consumption ({0}), probably because it was already saved in this second.", JsonHelper.Serialize(energyConsumption));
            }
        }

        /// <summary>
        /// Records zero power when no session is active, because the power timer keeps running
        /// after StopSession.
        /// </summary>
        private void StorePower(DateTime time)
        {
            Common.BE.ConnectorPower power;
            lock (_sessionDataLock)
            {
                power = new Common.BE.ConnectorPower {
                    ConnectorId = _sessionData.ConnectorId,
                    Power = _sessionData.SessionId == null ? Phase3Total.Zero : _sessionData.EnergyMeterSample.ActivePower,
                    Timestamp = time
                };
            }

            _powerRepository.SavePower(power);
        }

        /// <summary>
        /// Reads the measurand list from the settings provider on every call, not from the copy
        /// held in _settings.
        /// </summary>
        private void SendSampledMeasurements(object state)
        {
            var measurands = ChargePointSettingsProvider.Settings.CentralSystem.Client.MeterValues.SampledData;
            SendMeasurements(measurands, ReadingContext.SamplePeriodic);
        }

        /// <summary>
        /// The time argument is not used; the message carries the sample's own timestamp.
        /// </summary>
        private void SendAlignedMeasurements(DateTime time)
        {
            var measurands = ChargePointSettingsProvider.Settings.CentralSystem.Client.MeterValues.AlignedData;
            SendMeasurements(measurands, ReadingContext.ClockAlignedDataInterval);
        }

        /// <summary>
        /// Builds one MeterValues message from a copy of the session struct, an optional
        /// power-management query and the temperature sensor, then sends it asynchronously. An
        /// empty measurand list sends nothing.
        /// </summary>
        private void SendMeasurements(MeasurandType[] measurands, ReadingContext context)
        {
            GetMeasurementsResponse getMeasurementsResponse = null;
            if (measurands.Length == 0)
            {
                _log.Warn("SendMeasurements was called, but there were no measurand specified.");
                return;
            }

            // Copying the struct under the lock lets the master call and message building run
            // without holding the lock while still seeing one consistent session state.
            SessionData sessionData;
            lock (_sessionDataLock)
            {
                sessionData = _sessionData;
            }

            var sample = sessionData.EnergyMeterSample;

            // Master measurements are fetched only when a master is connected and at least one
            // requested measurand comes from power management. A failed call is logged and leaves
            // the response null.
            if (_pms.IsPrimaryMasterConnected || _pms.IsSecondaryMasterConnected)
            {
                if (measurands.Any(m => m.IsFromPM()))
                {
                    try
                    {
                        getMeasurementsResponse = _pms.CallMasterSync<GetMeasurementsResponse>(new GetMeasurementsRequest());
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Error communicating with master");
                    }
                }
            }

            var sampledValues = new List<Common.CentralSystemService.BE.SampledValue>(measurands.Length);
            foreach (var measurand in measurands)
            {
                // Measurands not handled by the switch are still sent, with only Measurand and
                // Context set.
                var include = true;
                var sampledValue = new Common.CentralSystemService.BE.SampledValue() { Measurand = measurand, Context = context };

                // The absolute meter register, used by the energy measurand below.
                var energyValue = sample.MeterValue.Total;
                switch (measurand)
                {
                    case MeasurandType.Current_L1:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Value = sample.Current.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Current_L2:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Value = sample.Current.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Current_L3:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Value = sample.Current.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Energy_Active_Import_Register:
                        // Ixsatec gets session energy in kWh; all others get the absolute register
                        // in Wh. For example, a register of 12,345,000 gives 12345 Wh, and with a
                        // start register of 10,000,000 Ixsatec gets 2.345 kWh.
                        if (_isIxsatec)
                        {
                            var energyConsumption = energyValue - sessionData.StartMeterValue.Total;
                            sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.kWh;
                            sampledValue.Value = (energyConsumption / 1000000.0).ToString(CultureInfo.InvariantCulture); // in kWh (the meter counts mWh)
                        }
                        else
                        {
                            sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.Wh;
                            sampledValue.Value = (energyValue / 1000.0).ToString(CultureInfo.InvariantCulture); // in Wh
                        }
                        break;
                    case MeasurandType.Frequency:
                        sampledValue.Value = sample.Frequency.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Current_Offered:
                        sampledValue.Value = sample.CurrentOffered.ToString(CultureInfo.InvariantCulture);
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        break;
                    case MeasurandType.Power_Active_L1:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Value = sample.ActivePower.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Power_Active_L2:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Value = sample.ActivePower.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Power_Active_L3:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Value = sample.ActivePower.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Power_Active_Total:
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Value = sample.ActivePower.Total.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Power_Factor:
                        sampledValue.Value = sample.PowerFactor.Total.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Temperature:
                        // Temperature is read live at send time, and a reading without Good
                        // quality is left out of the message.
                        var (temperature, dataQualityTemperature) = _temperatureSensor.GetTemperature();
                        if (dataQualityTemperature != DataQuality.Good)
                        {
                            include = false;
                            _log.Error("SendMeasurements - {0}: could not read value ({1})", measurand, dataQualityTemperature);
                        }
                        else
                        {
                            sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.Celcius;
                            sampledValue.Value = temperature.ToString(CultureInfo.InvariantCulture);
                        }
                        break;
                    case MeasurandType.Voltage_L1:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.V;
                        sampledValue.Value = sample.Voltage.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Voltage_L2:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.V;
                        sampledValue.Value = sample.Voltage.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Voltage_L3:
                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.V;
                        sampledValue.Value = sample.Voltage.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    // Cluster and building measurands come from the master response and are left
                    // out when it is null, whether because no master was connected, no measurand
                    // needed it, or the call failed. Cluster values are tagged with the Cable
                    // location and building values with Inlet.
                    case MeasurandType.Cluster_Current_L1:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterCurrent.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Current_L2:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterCurrent.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Current_L3:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterCurrent.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Power_Active_L1:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterPower.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Power_Active_L2:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterPower.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Power_Active_L3:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterPower.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Cluster_Power_Active_Total:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Cable;
                        sampledValue.Value = getMeasurementsResponse.ClusterPower.Total.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Current_L1:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingCurrent.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Current_L2:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingCurrent.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Current_L3:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.A;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingCurrent.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Power_Active_L1:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L1;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingPower.L1.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Power_Active_L2:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L2;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingPower.L2.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Power_Active_L3:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Phase = Common.CentralSystemService.BE.Phase.L3;
                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingPower.L3.ToString(CultureInfo.InvariantCulture);
                        break;
                    case MeasurandType.Building_Power_Active_Total:
                        if (getMeasurementsResponse == null)
                        {
                            include = false;
                            break;
                        }

                        sampledValue.Unit = Common.CentralSystemService.BE.UnitOfMeasure.W;
                        sampledValue.Location = Common.CentralSystemService.BE.Location.Inlet;
                        sampledValue.Value = getMeasurementsResponse.BuildingPower.Total.ToString(CultureInfo.InvariantCulture);
                        break;
                }

                if (include)
                {
                    sampledValues.Add(sampledValue);
                }
            }

            // ConnectorId is set to the EVSE id. BackendTransactionId stays null until
            // SetBackendTransactionId is called for the current session.
            var request = new Common.CentralSystemService.BE.MeterValuesRequest();
            request.ConnectorId = _evseId;
            request.BackendTransactionId = sessionData.BackendTransactionId;
            request.MeterValue = new Common.CentralSystemService.BE.MeterValue[] {
                    new Common.CentralSystemService.BE.MeterValue {
                        // The timestamp is the time of the latest readout, not the send time.
                        Timestamp = sample.Timestamp,
                        SampledValue = sampledValues.ToArray(),
                    }
                };
            // The session id from the copy links the message to the session. It is null between
            // sessions, which is when only aligned sends run.
            _commHandler.SendAsync(new MeterValuesCall { Request = request, ChargingSessionId = sessionData.SessionId });

        }
    }
}
