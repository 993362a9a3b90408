/*
 * Discovers a vehicle's phase use and maximum current for one connector, using a Stateless state
 * machine. SetInitialLimits or StartLimitDiscovery fires StartDiscovery, whose entry resets the
 * limits, sets the charging current to the lower of the cable and configured limits, and samples
 * the energy meter. Current above 1 A starts a 10-second check timer; otherwise the machine waits
 * for consumption. ProcessEvents turns that timer's ring, or a CurrentDetected event for this
 * EVSE, into triggers. On the ring the meter is sampled again, and if a phase is in use the limits
 * are recorded, mirrored into Modbus input registers, and the machine returns to NotRunning.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Phase3 = Zenvibex.Charging.Common.BE.Phase3;
using Phase3N = Zenvibex.Charging.Common.BE.Phase3N;
using System.Linq;
using Stateless;
using ConnectorState = Zenvibex.Charging.ChargePoint.Common.BE.ConnectorState;
using Zenvibex.Charging.Common.Modbus;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal class SimpleChargingLimitsWorkflow : IChargingLimitsWorkflow
    {
        private enum SimpleChargingLimitsState : int
        {
            NotRunning,
            /// <summary>
            /// Superstate of the four active states. They inherit its Cancel permission, so Cancel
            /// from any of them returns to NotRunning.
            /// </summary>
            _Running,
            StartDiscovery,
            StartedMeasuringCurrent,
            MeasuringCurrentComplete,
            WaitingForCurrent, // it could be that no contactor is closed (because of error, or not commanded by state machine), or pilot is incorrect
        }

        /// <summary>
        /// CheckMaxCurrent comes only from the check timer through ToTrigger; NoCurrent,
        /// CurrentDetected and LimitsDiscovered are also fired from entry actions.
        /// </summary>
        private enum SimpleChargingLimitsTrigger
        {
            CurrentDetected,
            NoCurrent,
            StartDiscovery,
            CheckMaxCurrent,
            LimitsDiscovered,
            Cancel,
        }

        /// <summary>
        /// Delay of the one-shot check timer between current detection and the measurement that
        /// records the limits.
        /// </summary>
        private static readonly TimeSpan CheckMaxCurrentInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Amps. OnStartDiscovery needs a phase maximum strictly above this to count as current,
        /// while OnMeasuringCurrentComplete accepts a value equal to it.
        /// </summary>
        private const float ZeroCurrentCutoff = 1;

        private readonly ILogger _log;
        private readonly int _evseId;
        private readonly IConnector _connector;
        private readonly ITimerService _timerService;
        private readonly IModbusServer _modbus;

        private readonly WorkflowState<SimpleChargingLimitsState> _workflowState;
        private readonly StateMachine<SimpleChargingLimitsState, SimpleChargingLimitsTrigger> _workflow;

        /// <summary>
        /// Set by Initialize and null until then; both entry actions that sample current read it.
        /// </summary>
        private IEnergyMeter _energyMeter;
        private IEnergyMeterService _energyMeterService;

        /// <summary>
        /// Last per-phase sample from the energy meter, taken on discovery start and on
        /// measurement, and cleared by ResetWorkflow.
        /// </summary>
        private Phase3N _current;
        /// <summary>
        /// Id of the pending check timer, with 0 meaning none; ProcessEvents reacts only to a ring
        /// that carries this id.
        /// </summary>
        private int _expectedTimerId;

        /// <summary>
        /// A single instance that is changed in place; each public call clears HasChanged first,
        /// and only ResetLimits sets it back to true.
        /// </summary>
        public ChargingLimits DiscoveredLimits { get; } = new ChargingLimits();

        public SimpleChargingLimitsWorkflow(
            int evseId,
            IConnector connector,
            ITimerService timerService,
            IModbusServer modbus)
        {
            _log = LoggerFactory.CreateLogger("SimpleChargingLimitsWorkflow " + connector.ConnectorId);
            _evseId = evseId;
            _connector = connector;
            _timerService = timerService;
            _modbus = modbus;

            // Runs after the fields are assigned because it reads connector settings and writes
            // Modbus inputs, so DiscoveredLimits holds defaults before any discovery.
            ResetLimits();

            _workflowState = new WorkflowState<SimpleChargingLimitsState>(
                SimpleChargingLimitsState.NotRunning,
                _log);
            // The machine keeps no state of its own; it reads and stores the state in
            // _workflowState through these delegates. Starting in NotRunning does not run that
            // state's entry action.
            _workflow = new StateMachine<SimpleChargingLimitsState, SimpleChargingLimitsTrigger>(
                () => _workflowState.Value,
                s => _workflowState.Value = s);

            ConfigureWorkflow();
        }

        /// <summary>
        /// Restores the defaults (6 A minimum, the configured maximum, no phase) and publishes the
        /// phase and maximum to this EVSE's Modbus inputs, so readers see the defaults until a
        /// discovery finishes.
        /// </summary>
        private void ResetLimits()
        {
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.NotStarted;
            DiscoveredLimits.VehicleMinCurrentA = 6;
            DiscoveredLimits.VehicleMaxCurrentA = GetInitialConnectorMaxCurrent();
            DiscoveredLimits.PhaseUsedByVehicle = PhaseUsed.None;
            DiscoveredLimits.IsVehicleMaxCurrentFixed = true;
            DiscoveredLimits.IsVehicleResponsive = true;
            DiscoveredLimits.HasChanged = true;

            // Held across both writes, so the phase and maximum registers change together under
            // the server's input lock.
            lock (_modbus.InputLock)
            {
                // EVSE 1 uses Input1 and Input2; any other EVSE id writes the Evse2 registers.
                if (_evseId == EvseIds.Evse1Id)
                {
                    _modbus.SetInput(InputRegister.Input1, (ushort)DiscoveredLimits.PhaseUsedByVehicle.ToBackwardCompatiblePhaseUsed());
                    _modbus.SetInput(InputRegister.Input2, DiscoveredLimits.VehicleMaxCurrentA);
                }
                else
                {
                    _modbus.SetInput(InputRegister.Evse2InVehicleType, (ushort)DiscoveredLimits.PhaseUsedByVehicle.ToBackwardCompatiblePhaseUsed());
                    _modbus.SetInput(InputRegister.Evse2InCarVehicleMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                }
            }
        }

        /// <summary>
        /// Returns CustomMaxCurrentSinglePhase only when the connector enables a separate
        /// single-phase limit and its EVSE's grid connection is single-phase. Example: with the
        /// flag on but a three-phase grid, the result is CustomMaxCurrent.
        /// </summary>
        private int GetInitialConnectorMaxCurrent()
        {
            var evsesSettings = ChargePointSettingsProvider.Settings.Evses;
            var evseSettings = evsesSettings.GetEvseById(_connector.EvseId);
            var connectorSettings = evsesSettings.GetConnectorById(_connector.ConnectorId);
            if (!connectorSettings.UseDifferentLimitForSinglePhaseCharging ||
                !evseSettings.GridConnection.ConnectedToASinglePhase)
            {
                return connectorSettings.CustomMaxCurrent;
            }
            else
            {
                return connectorSettings.CustomMaxCurrentSinglePhase;
            }
        }

        /// <summary>
        /// Fires the same StartDiscovery trigger as StartLimitDiscovery and returns true when the
        /// entry action ran ResetLimits.
        /// </summary>
        public bool SetInitialLimits()
        {
            DiscoveredLimits.HasChanged = false;
            Apply(SimpleChargingLimitsTrigger.StartDiscovery);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// While a discovery is running, no active state permits StartDiscovery, so Apply logs the
        /// rejection, HasChanged stays false and the running discovery continues. Cancel first to
        /// restart it.
        /// </summary>
        public bool StartLimitDiscovery()
        {
            _log.Debug("StartLimitDiscovery called");
            DiscoveredLimits.HasChanged = false;
            Apply(SimpleChargingLimitsTrigger.StartDiscovery);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Entry action of MeasuringCurrentComplete, reached when the check timer rings. It either
        /// falls back to waiting or records the limits and fires LimitsDiscovered.
        /// </summary>
        private void OnMeasuringCurrentComplete()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }

            (_current, _) = _energyMeter.GetCurrent();
            // Maximum over the three phases; for example, 15.8, 0.2 and 0.1 give 15.8.
            var current = new Phase3(_current).Max();

            if (current < ZeroCurrentCutoff)
            {
                _log.Debug("OnMeasuringCurrentComplete: current too small ({0}) => triggering NoCurrent", current);
                // Sometimes at the very beginning, often when the charging runs for more than 10 seconds, the measurements can be like 0.8, 0..9, so use an arbitrary very small number as 0
                Apply(SimpleChargingLimitsTrigger.NoCurrent);
                return;
            }
            else
            {
                var phaseUsed = GetPhaseUsed(_current);
                // A sample that shows no phase in use is handled like no current, and the machine
                // waits again.
                if (phaseUsed == PhaseUsed.None)
                {
                    //Ignore everything, we probably are getting noise
                    Apply(SimpleChargingLimitsTrigger.NoCurrent);
                    return;
                }

                var connectorSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(_connector.ConnectorId);

                // The single-phase limit applies only when it is enabled and the measured use is
                // exactly one of L1, L2 or L3.
                int settingsLimit = connectorSettings.UseDifferentLimitForSinglePhaseCharging &&
                                                    IsPhaseUsedSinglePhase(phaseUsed)
                        ? connectorSettings.CustomMaxCurrentSinglePhase
                        : connectorSettings.CustomMaxCurrent;

                int cableLimit = _connector.Status.CableMaxCurrent;

                // Example: a 32 A cable limit and a 16 A setting give a setpoint of 16.
                var chargingCurrentLimit = (short)Utils.Min(cableLimit, settingsLimit);

                _log.Debug("OnMeasuringCurrentComplete.SetChargingCurrent: {0} ", chargingCurrentLimit);
                _connector.SetChargingCurrent(chargingCurrentLimit);

                DiscoveredLimits.PhaseUsedByVehicle = phaseUsed;
                // The recorded vehicle maximum is the larger of the meter service's session
                // maximum and the sample just taken.
                DiscoveredLimits.VehicleMaxCurrentA = Utils.Max(
                    _energyMeterService.GetMaxSessionCurrent(),
                    current);
                DiscoveredLimits.IsVehicleMaxCurrentFixed = true;
                DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.Finished;

                // update backward compatibility modbus input registers
                lock (_modbus.InputLock)
                {
                    if (_evseId == EvseIds.Evse1Id)
                    {
                        _modbus.SetInput(InputRegister.Input1, (ushort)DiscoveredLimits.PhaseUsedByVehicle.ToBackwardCompatiblePhaseUsed());
                        _modbus.SetInput(InputRegister.Input2, DiscoveredLimits.VehicleMaxCurrentA);
                    }
                    else
                    {
                        _modbus.SetInput(InputRegister.Evse2InVehicleType, (ushort)DiscoveredLimits.PhaseUsedByVehicle.ToBackwardCompatiblePhaseUsed());
                        _modbus.SetInput(InputRegister.Evse2InCarVehicleMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                    }
                }

                _log.Info("Car limits discovered: {0}", JsonHelper.Serialize(DiscoveredLimits));
            }

            // Reached only after the limits are recorded, because both earlier branches return. It
            // returns the machine to NotRunning, whose entry clears the timer id and the sample.
            Apply(SimpleChargingLimitsTrigger.LimitsDiscovered);
        }

        /// <summary>
        /// Passes 1 to Phase3N.GetPhaseUsed, the same value as ZeroCurrentCutoff.
        /// </summary>
        private static PhaseUsed GetPhaseUsed(Phase3N current)
        {
            return current.GetPhaseUsed(1);
        }

        private static bool IsPhaseUsedSinglePhase(PhaseUsed phase)
        {
            return phase == PhaseUsed.L1 ||
                   phase == PhaseUsed.L2 ||
                   phase == PhaseUsed.L3;
        }

        /// <summary>
        /// From any active state, the inherited Cancel returns to NotRunning and its entry drops
        /// the check timer. In NotRunning, Cancel re-enters and runs the same reset.
        /// </summary>
        public bool CancelLimitDiscovery()
        {
            DiscoveredLimits.HasChanged = false;
            Apply(SimpleChargingLimitsTrigger.Cancel);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Only a ring carrying _expectedTimerId, or a CurrentDetected event for this EVSE, fires a
        /// trigger; other events are skipped. An exception from one event is logged before the next
        /// event is processed.
        /// </summary>
        public bool ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            DiscoveredLimits.HasChanged = false;
            foreach (var eventData in events)
            {
                try
                {
                    if ((eventData as TimerRingInternalEvent) is TimerRingInternalEvent timerRing)
                    {
                        if (timerRing.TimerId == _expectedTimerId)
                        {
                            // ToTrigger throws for any timer type other than CheckMaximumCurrent,
                            // and the catch below logs that.
                            var trigger = ToTrigger(timerRing.TimerSpecification.Type);
                            Apply(trigger);
                        }
                    }
                    else if ((eventData as CurrentDetectedInternalEvent) is CurrentDetectedInternalEvent currentDetectedInternalEvent)
                    {
                        if (currentDetectedInternalEvent.EvseId == _evseId)
                        {
                            // In WaitingForCurrent this resumes measuring with a new 10-second
                            // timer. The measuring states ignore it, and in NotRunning Apply logs
                            // it as not permitted.
                            Apply(SimpleChargingLimitsTrigger.CurrentDetected);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e, "Exception while processing event {0}", JsonHelper.Serialize(eventData));
                }
            }

            return DiscoveredLimits.HasChanged;
        }

        private static SimpleChargingLimitsTrigger ToTrigger(TimerType timerType)
        {
            switch (timerType)
            {
                case TimerType.CheckMaximumCurrent:
                    return SimpleChargingLimitsTrigger.CheckMaxCurrent;
                default:
                    throw new ArgumentOutOfRangeException("timerType");
            }
        }

        /// <summary>
        /// Stores the meter and its service for the entry actions to read, and returns false
        /// because DiscoveredLimits is untouched.
        /// </summary>
        public bool Initialize(IEnergyMeter energyMeter, IEnergyMeterService energyMeterService)
        {
            _energyMeter = energyMeter;
            _energyMeterService = energyMeterService;
            return false;
        }

        public void StartMaximumDiscovery(int maxCurrentLimit)
        {
            // nothing to do here
        }

        public bool VehicleSuspendedCharging() => false; // we don't detect a suspended charging

        /// <summary>
        /// Every trigger passes through here. A trigger the current state does not permit, or an
        /// exception from an entry action, is logged and swallowed, so the caller carries on.
        /// </summary>
        private void Apply(SimpleChargingLimitsTrigger trigger)
        {
            try
            {
                _log.Debug("Applying {0} to state {1}", trigger, _workflowState);
                _workflow.Fire(trigger);
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not apply trigger {0} to state {1}. If you see this, the calling class probably didn't do everything that it should have (didn't call SetInitialLimits or Cancel) and this warning is a good thing. First think about fixing THAT code, not this workflow!", trigger, _workflowState);
            }
        }

        /// <summary>
        /// Entry action of NotRunning and first step of OnStartDiscovery. It drops any pending
        /// check timer so that a stale ring no longer matches, then clears the sample.
        /// </summary>
        private void ResetWorkflow()
        {
            _log.Info("ResetWorkflow called");
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
                _expectedTimerId = 0;
            }

            _current = default;
        }

        /// <summary>
        /// Entry action of StartDiscovery. It runs again on every restart after NotRunning, so each
        /// discovery begins from the default limits.
        /// </summary>
        private void OnStartDiscovery()
        {
            ResetWorkflow();
            ResetLimits();
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.DiscoveringMaximum;

            int cableLimit = _connector.Status.CableMaxCurrent;
            var evsesSettings = ChargePointSettingsProvider.Settings.Evses;
            var evseSettings = evsesSettings.GetEvseById(_evseId);
            var connectorSettings = evsesSettings.GetConnectorById(_connector.ConnectorId);
            int connectorLimit = connectorSettings.CustomMaxCurrent;
            // ResetLimits has just set the phase use to None, so here the single-phase limit
            // depends on the flag and the grid setting.
            if (connectorSettings.UseDifferentLimitForSinglePhaseCharging)
            {
                if (evseSettings.GridConnection.ConnectedToASinglePhase ||
                    IsPhaseUsedSinglePhase(DiscoveredLimits.PhaseUsedByVehicle))
                {
                    connectorLimit = connectorSettings.CustomMaxCurrentSinglePhase;
                }
            }
            var chargingLimit = (short)(Utils.Min(cableLimit, connectorLimit));
            _log.Debug("OnStartDiscovery.SetChargingCurrent: {0}", chargingLimit);
            _connector.SetChargingCurrent(chargingLimit);

            (_current, _) = _energyMeter.GetCurrent();
            var current = new Phase3(_current).Max();
            // Example: a phase maximum of 0.9 A, or exactly 1 A, fires NoCurrent and the machine
            // waits. A maximum of 6.2 A fires CurrentDetected and starts the check timer.
            Apply(current > ZeroCurrentCutoff
                    ? SimpleChargingLimitsTrigger.CurrentDetected
                    : SimpleChargingLimitsTrigger.NoCurrent);
        }

        /// <summary>
        /// Replaces any pending check timer with a new one-shot timer due in 10 seconds, so
        /// re-entry from WaitingForCurrent restarts the full interval.
        /// </summary>
        private void OnStartedMeasuringCurrent()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }

            _expectedTimerId = _timerService.AddTimer(new TimerSpecification
            {
                Description = "Check max current",
                Type = TimerType.CheckMaximumCurrent,
                DueTime = CheckMaxCurrentInterval,
                RemoveTimerAfterRing = true,
                IsAligned = false,
            });
        }

        /// <summary>
        /// Asks the meter service to report once consumption is detected. The machine then stays in
        /// WaitingForCurrent until a CurrentDetected trigger arrives through ProcessEvents.
        /// </summary>
        private void OnNoCurrent()
        {
            // in the LLC workflow, this meant charging should be stopped. In this simple workflow, different techniques may be used, so we just need to wait and see
            _energyMeterService.ReportWhenConsumptionDetected();
        }

        /// <summary>
        /// Main path: NotRunning goes to StartDiscovery, then to StartedMeasuringCurrent on
        /// CurrentDetected, then to MeasuringCurrentComplete on CheckMaxCurrent, and back to
        /// NotRunning on LimitsDiscovered. NoCurrent from any of the three middle states goes to
        /// WaitingForCurrent.
        /// </summary>
        private void ConfigureWorkflow()
        {
            _workflow.Configure(SimpleChargingLimitsState.NotRunning)
                .OnEntry(ResetWorkflow)
                .Ignore(SimpleChargingLimitsTrigger.NoCurrent) // because of race condition
                .Permit(SimpleChargingLimitsTrigger.StartDiscovery, SimpleChargingLimitsState.StartDiscovery)
                .PermitReentry(SimpleChargingLimitsTrigger.Cancel);

            _workflow.Configure(SimpleChargingLimitsState._Running)
                .Permit(SimpleChargingLimitsTrigger.Cancel, SimpleChargingLimitsState.NotRunning);

            _workflow.Configure(SimpleChargingLimitsState.StartDiscovery)
                .OnEntry(OnStartDiscovery)
                .SubstateOf(SimpleChargingLimitsState._Running)
                .Permit(SimpleChargingLimitsTrigger.NoCurrent, SimpleChargingLimitsState.WaitingForCurrent)
                .Permit(SimpleChargingLimitsTrigger.CurrentDetected, SimpleChargingLimitsState.StartedMeasuringCurrent);

            _workflow.Configure(SimpleChargingLimitsState.StartedMeasuringCurrent)
                .OnEntry(OnStartedMeasuringCurrent)
                .SubstateOf(SimpleChargingLimitsState._Running)
                .Ignore(SimpleChargingLimitsTrigger.CurrentDetected) // that may come from the original CurrentDetected trigger
                .Permit(SimpleChargingLimitsTrigger.CheckMaxCurrent, SimpleChargingLimitsState.MeasuringCurrentComplete)
                .Permit(SimpleChargingLimitsTrigger.NoCurrent, SimpleChargingLimitsState.WaitingForCurrent);

            _workflow.Configure(SimpleChargingLimitsState.MeasuringCurrentComplete)
                .OnEntry(OnMeasuringCurrentComplete)
                .SubstateOf(SimpleChargingLimitsState._Running)
                .Ignore(SimpleChargingLimitsTrigger.CurrentDetected) // that may come from the original CurrentDetected trigger
                .Permit(SimpleChargingLimitsTrigger.NoCurrent, SimpleChargingLimitsState.WaitingForCurrent)
                .Permit(SimpleChargingLimitsTrigger.LimitsDiscovered, SimpleChargingLimitsState.NotRunning);

            _workflow.Configure(SimpleChargingLimitsState.WaitingForCurrent)
                .OnEntry(OnNoCurrent)
                .SubstateOf(SimpleChargingLimitsState._Running)
                .Ignore(SimpleChargingLimitsTrigger.NoCurrent) // that may come from the original NoCurrent trigger
                .Permit(SimpleChargingLimitsTrigger.CurrentDetected, SimpleChargingLimitsState.StartedMeasuringCurrent); // we don't restart from the beginning, because we still know what the vehicle's MAX was
        }
    }
}
