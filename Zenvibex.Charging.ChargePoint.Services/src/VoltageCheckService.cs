/*
 * Watches one EVSE's supply voltage through its energy meter, on a dedicated timer thread. For the
 * first ten runs after Start, CheckVoltage reads the meter and keeps per-phase minimums. If L1 was
 * under 100 V in at least five of those runs, it raises charge-point and EVSE faults. It then
 * moves the timer callback to CheckVoltagePeriodically, one minute out. That check compares each
 * phase with the previous reading against a 100 V threshold, queuing phase-lost or phase-regained
 * diagnostics and switching the socket-voltage fault when L1 crosses it.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Common.Time;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using TimeSpan = System.TimeSpan;

namespace Zenvibex.Charging.ChargePoint.Services
{
    internal class VoltageCheckService : IVoltageCheckService
    {
        /// <summary>
        /// Delay Start passes to the timer for the startup checks.
        /// </summary>
        private static readonly TimeSpan Interval = System.TimeSpan.FromSeconds(2);
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private readonly IEnergyMeter _energyMeter;
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly IDiagnosticEventQueue _diagnosticQueue;
        private readonly SingleThreadTimer _timer;
        private readonly int _evseId;
        /// <summary>
        /// Startup runs done; counted in finally, so failed reads also count toward the ten.
        /// </summary>
        private int _nRuns;
        /// <summary>
        /// Startup runs whose L1 reading was below 100 V.
        /// </summary>
        private int _nVoltageFailures;
        /// <summary>
        /// Set once any startup reading has non-Good quality, and never cleared.
        /// </summary>
        private bool _qualityFailures;
        /// <summary>
        /// Per-phase minimum of the startup readings; it starts at positive infinity so the first
        /// reading replaces it, and it is quoted in the fault message.
        /// </summary>
        private Phase3 _lowest = new Phase3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        /// <summary>
        /// Last socket-fault state sent, so the fault event is queued only on a change; starts
        /// false.
        /// </summary>
        private bool _oldErrorOnSocket;
        /// <summary>
        /// Previous per-phase voltages; starting at 230 V means a first periodic reading above the
        /// threshold shows no change.
        /// </summary>
        private float[] _voltageOld = {230f, 230f, 230f};
        /// <summary>
        /// Threshold for the periodic check; a reading of exactly 100 V counts as lost there but
        /// raises no low-voltage warning, which uses a strict less-than.
        /// </summary>
        private float minVoltage = 100f;
        public VoltageCheckService(IEnergyMeter energyMeter,
            IInternalEventQueueAccess internalEventQueue,
            IDiagnosticEventQueue diagnosticQueue,
            IThreadCreator threadCreator,
            int evseId)
        {
            _energyMeter = energyMeter;
            _internalEventQueue = internalEventQueue;
            _diagnosticQueue = diagnosticQueue;
            _evseId = evseId;
            // CheckVoltage is the startup callback; the timer thread is spun up here, and Start
            // only schedules it.
            _timer = new SingleThreadTimer("voltage check", threadCreator, CheckVoltage);
            _timer.SpinUpThread();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        public void Start()
        {
            _timer.Change(Interval);
        }

        private void CheckVoltagePeriodically()
        {
            try
            {
                int first = 0;
                int last = 2;
                // EVSE ids are 1-based here: EVSE 1 reads Evses[0].
                var settings = ChargePointSettingsProvider.Settings.Evses[_evseId - 1];
                var voltages = new float[3];
                // A single-phase connection checks only L1, at index 0.
                if (settings.GridConnection.ConnectedToASinglePhase)
                    first = last = 0;
                (Phase3 voltage3, DataQuality dataQuality) = _energyMeter.GetVoltage();
                voltages = new float[] {voltage3.L1, voltage3.L2, voltage3.L3};
                _log.Debug("Evse {0}, voltages: {1}, {2}, {3}", _evseId, voltages[0], voltages[1], voltages[2]);
                string phaseNotProvidedString = "";
                for (int phase = first; phase <= last; phase++)
                {
                    // Quality applies to the whole reading, so with non-Good quality every checked
                    // phase is listed as not provided.
                    if (dataQuality != DataQuality.Good)
                    {
                        phaseNotProvidedString += $"L{phase + 1}, ";
                        continue;
                    }

                    if (voltages[phase] < minVoltage)
                    {
                        _log.Warn("Evse {0}, low voltage L{1} : {2}", _evseId, phase + 1, voltages[phase]);
                    }
                }

                if (phaseNotProvidedString != "")
                {
                    phaseNotProvidedString = phaseNotProvidedString.Substring(0, phaseNotProvidedString.Length - 2);
                    _log.Error("Could not read voltages {0} on evse {1}", phaseNotProvidedString, _evseId);
                    // The rejected reading still becomes the baseline for the next comparison.
                    _voltageOld = voltages;
                    return;
                }

                bool voltageChanged = false;
                for (int phase = first; phase <= last; phase++)
                {
                    // A change is a threshold crossing in either direction on any checked phase,
                    // e.g. L2 going from 230 V to 50 V, or from 50 V to 230 V.
                    if (_voltageOld[phase] <= minVoltage && voltages[phase] > minVoltage ||
                        _voltageOld[phase] > minVoltage && voltages[phase] <= minVoltage)
                    {
                        voltageChanged = true;
                        break;
                    }
                }

                // Stays false when nothing crossed; PowerSupplyPhaseHandle is then not called, so
                // the socket fault keeps its last state.
                bool errorOnSocket = false;
                if (voltageChanged)
                {
                    string phasesLost = "";
                    string phasesRegained = "";
                    string phasesGone = "";

                    for (int phase = first; phase <= last; phase++)
                    {
                        if (voltages[phase] <= minVoltage)
                        {
                            phasesLost += $"L{phase + 1}, ";
                        }
                    }

                    if (phasesLost.Length > 0)
                    {
                        phasesLost = phasesLost.Substring(0, phasesLost.Length - 2);
                    }

                    for (int phase = first; phase <= last; phase++)
                    {
                        // Phases that crossed downward since the previous reading; this list is
                        // what gets reported as lost.
                        if (voltages[phase] <= minVoltage && _voltageOld[phase] > minVoltage)
                        {
                            phasesGone += $"L{phase + 1}, ";
                        }
                    }

                    if (phasesGone.Length > 0)
                    {
                        phasesGone = phasesGone.Substring(0, phasesGone.Length - 2);
                    }

                    for (int phase = first; phase <= last; phase++)
                    {
                        if (voltages[phase] > minVoltage && _voltageOld[phase] <= minVoltage)
                        {
                            phasesRegained += $"L{phase + 1}, ";
                        }
                    }

                    if (phasesRegained.Length > 0)
                    {
                        phasesRegained = phasesRegained.Substring(0, phasesRegained.Length - 2);
                    }

                    // Only a dead L1 raises or holds the socket fault; losses on L2 or L3 produce
                    // diagnostic events only.
                    int phase1 = 0;
                    if (voltages[phase1] <= minVoltage)
                    {
                        // L1 lost voltage
                        errorOnSocket = true;
                    }

                    // Example: L1 at 230 V both times and L2 going from 230 V to 50 V give
                    // phasesGone "L2", no regained phases and errorOnSocket false.
                    PowerSupplyPhaseHandle(errorOnSocket, phasesGone, phasesRegained);
                }

                // Stored after every good reading, whether or not anything changed.
                _voltageOld = voltages;
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        private void PowerSupplyPhaseHandle(bool errorOnSocket, string phasesLost, string phasesRegained)
        {
            var now = System.DateTime.Now;
            // Lost and regained diagnostics are queued on every crossing, whatever the socket
            // fault state.
            if (phasesLost != "")
            {
                _diagnosticQueue.EnqueueEvseEvent(EventTypeEnum.PhaseLost,"Phases lost: " + phasesLost,null, _evseId);
            }
            if (phasesRegained != "")
            {
                _diagnosticQueue.EnqueueEvseEvent(EventTypeEnum.PhaseRegained, "Phases regained: " + phasesRegained, null, _evseId);
            }

            // Example: false to true when L1 first drops, true to false when it returns; an
            // unchanged state sends nothing.
            if (errorOnSocket == _oldErrorOnSocket)
                return;
            _oldErrorOnSocket = errorOnSocket;
            var @event = new EvseFaultInternalEvent(_evseId, EvseFaultFlags.SocketVoltage, errorOnSocket);
            _internalEventQueue.Enqueue(@event);
            
            // AIMT models get only the EVSE socket-voltage fault; other models also get the
            // EvseIdle fault with the same on or off value.
            if(ChargePointModelProvider.Model == ChargePointModel.AIMT)
                return;
            var faultEvent = new FaultInternalEvent(FaultFlags.EvseIdle, errorOnSocket);
            _internalEventQueue.Enqueue(faultEvent);
        }

        private void CheckVoltage()
        {
            // With no meter, the check is given a forever due time and does not run again.
            if (_energyMeter.MeterType == MeterType.None)
            {
                _log.Warn("Got None energy meter type, won't check voltage.");
                _timer.Change(Utils.Forever);
                return;
            }

            try
            {
                (Phase3 voltage3, DataQuality dataQuality) = _energyMeter.GetVoltage();
                _log.Verbose("Voltage: {0}", voltage3);
                _lowest = Phase3.Min(_lowest, voltage3);
                // Fixed 100 V limit on L1 only, separate from minVoltage.
                if (voltage3.L1 < 100f)
                {
                    _nVoltageFailures++;
                }

                if (dataQuality != DataQuality.Good)
                {
                    _qualityFailures = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error reading voltage");
            }
            finally
            {
                // Runs in finally, so a read exception still counts; on the tenth run the startup
                // phase ends.
                if (++_nRuns >= 10)
                {
                    if (_energyMeter.MeterType == MeterType.None)
                    {
                        _timer.Change(Utils.Forever);
                    }
                    else
                    {
                        // From here the timer calls CheckVoltagePeriodically, scheduled one minute
                        // out.
                        _timer.SetNewCallback(CheckVoltagePeriodically);
                        _timer.Change(new TimeSpan(0, 1, 0));
                    }


                    // Example: L1 below 100 V in 6 of the 10 runs reaches the limit of five; 4 of
                    // 10 raises nothing.
                    if (_nVoltageFailures >= 5)
                    {
                        // On AIMT with any bad-quality startup read, the failure is reported as
                        // missing phases instead of the wiring fault below.
                        if (ChargePointModelProvider.Model == ChargePointModel.AIMT && _qualityFailures)
                        {
                            _internalEventQueue.Enqueue(new EvseFaultInternalEvent(_evseId, EvseFaultFlags.NoPhases,
                                true));
                        }
                        else
                        {
                            // The message quotes the lowest startup voltage seen on each phase.
                            string reason = $"L1: {_lowest.L1} V, L2: {_lowest.L2} V, L3: {_lowest.L3} V. " +
                                            "Charger is not correctly connected to electrical installation. " +
                                            "L1 and neutral are switched.";
                            FaultInternalEvent fault = new FaultInternalEvent(FaultFlags.EvseIdle, true);
                            EvseFaultInternalEvent evseFault =
                                new EvseFaultInternalEvent(_evseId, EvseFaultFlags.SocketVoltage, true);
                            _diagnosticQueue.EnqueueChargePointEvent(EventTypeEnum.NoVoltageCheck, reason);

                            _internalEventQueue.Enqueue(fault);
                            _internalEventQueue.Enqueue(evseFault);
                        }
                    }
                }
            }
        }
    }
}
