/*
 * Runs a Stateless state machine that finds, for one EVSE connector, the charging-current range a
 * vehicle accepts and which phases it draws on. Public calls (StartLimitDiscovery,
 * SetInitialLimits, StartMaximumDiscovery, VehicleSuspendedCharging, CancelLimitDiscovery) and the
 * timer rings and current-detected events passed to ProcessEvents are turned into triggers. Entry
 * actions then set the connector's charging current, read the energy meter and start or replace
 * the single workflow timer. Measurement results are kept in DiscoveredLimits and copied to the
 * Modbus input registers of EVSE 1 or EVSE 2. Initialize must supply the energy meter and its
 * service before any trigger reaches a state whose action uses them.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Stateless;
using Stateless.Graph;
using System.Diagnostics;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal class ChargingLimitsWorkflow : IChargingLimitsWorkflow
    {
        #region Constants

        /// <summary>
        /// Current on the strongest phase below this many amps counts as no current, and the same
        /// cutoff decides which phases count as in use.
        /// </summary>
        private const float ZeroCurrentCutoff = 1.0f;
        /// <summary>
        /// Also the cap on the first charging current target and the placeholder for both the
        /// minimum and the maximum until they are measured. The ZOE power-factor probe runs at one
        /// amp below it (14A).
        /// </summary>
        private const int MinCurrentForZoe = 15; // ZOE stops charging if car current is not at least 15A

        /// <summary>
        /// Due time of the one-shot timer started in StartedMeasuringMaxCurrent; its ring becomes
        /// CheckMaxCurrent.
        /// </summary>
        private static readonly TimeSpan CheckMaxCurrentInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Upper bound on counted 2-second samples during minimum measurement, so minimum
        /// measurement ends after about 20 seconds of counted samples.
        /// </summary>
        private const int MeasuringCurrentCounterMax = 10;

        #endregion

        #region Fields

        /// <summary>
        /// The public result of discovery. ResetWorkflow leaves it untouched, so values survive the
        /// return to NotRunning after discovery finishes.
        /// </summary>
        public ChargingLimits DiscoveredLimits { get; } = new ChargingLimits();

        private readonly ILogger _log;
        private readonly int _evseId;
        private readonly IConnector _connector;
        private readonly ITimerService _timerService;
        private readonly IModbusServer _modbus;
        private readonly WorkflowState<ChargingLimitsState> _workflowState;
        private readonly StateMachine<ChargingLimitsState, ChargingLimitsTrigger> _workflow;
        /// <summary>
        /// Set only by Initialize; the state machine's actions dereference it without a null check.
        /// </summary>
        private IEnergyMeter _energyMeter;
        private IEnergyMeterService _energyMeterService;
        /// <summary>
        /// Id of the one timer this workflow currently owns, with 0 meaning none. ProcessEvents
        /// acts only on rings whose id matches, so rings from replaced timers are ignored.
        /// </summary>
        private int _expectedTimerId;
        /// <summary>
        /// Counts samples taken while the connector is waiting for the car or charging; it is reset
        /// when measurement completes or the workflow resets.
        /// </summary>
        private int _measuringCurrentCounter;
        /// <summary>
        /// Set when StartMaximumDiscovery arrives before minimum discovery has finished, so that
        /// entering WaitingForMaxDiscovery moves on to maximum discovery by itself.
        /// </summary>
        private bool _shouldMeasureMaximum;
        /// <summary>
        /// Last per-phase current read from the meter. It is reused by later steps such as maximum
        /// discovery, which do not read the meter again.
        /// </summary>
        private Phase3N _current;
        /// <summary>
        /// Caller-supplied ceiling for maximum discovery; it is one of the three values whose
        /// minimum becomes the target current.
        /// </summary>
        private int _maxCurrentLimit;

        #endregion

        #region Initialize

        /// <summary>
        /// ResetLimits runs before the state machine is built because it writes Modbus registers,
        /// so _modbus and _evseId must already be assigned.
        /// </summary>
        public ChargingLimitsWorkflow(int evseId, IConnector connector, ITimerService timerService, IModbusServer modbus)
        {
            _log = LoggerFactory.CreateLogger($"ChargingLimitsWorkflow {connector.ConnectorId}");

            _evseId = evseId;
            _connector = connector;
            _timerService = timerService;
            _modbus = modbus;
            
            ResetLimits();

            _workflowState = new WorkflowState<ChargingLimitsState>(ChargingLimitsState.NotRunning, _log);
            // The machine reads and writes its state through _workflowState instead of holding it
            // itself. Stateless does not run the entry action of the initial NotRunning state
            // here.
            _workflow = new StateMachine<ChargingLimitsState, ChargingLimitsTrigger>(() => _workflowState.Value, s => _workflowState.Value = s);
            ConfigureWorkflow();
        }

        /// <summary>
        /// Only stores the meter and its service; the result is always false.
        /// </summary>
        public bool Initialize(IEnergyMeter energyMeter, IEnergyMeterService energyMeterService)
        {
            _energyMeter = energyMeter;
            _energyMeterService = energyMeterService;
            return false;
        }

        #endregion

        #region Workflow

        /// <summary>
        /// The _Running superstate gives every running state a Cancel transition back to
        /// NotRunning, and _MeasuringMinimums sends NoCurrent to NoCurrentAtMeasuringMin in its
        /// substates unless a substate overrides it. A trigger that is neither permitted nor
        /// ignored in the current state makes Fire throw, and Apply logs that throw. Several entry
        /// actions fire further triggers from inside themselves, so a single external trigger can
        /// pass through several states. For example, MeasuringCurrentComplete can lead on to
        /// WaitingForMaxDiscovery and then StartMaximumDiscovery.
        /// </summary>
        private void ConfigureWorkflow()
        {
            // From NotRunning:... (initial)
            _workflow.Configure(ChargingLimitsState.NotRunning)
                .OnEntry(ResetWorkflow)
                .Ignore(ChargingLimitsTrigger.NoCurrent)
                .Permit(ChargingLimitsTrigger.SetInitialLimits, ChargingLimitsState.SetInitialLimits)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.SetInitialLimitsAndStartMeasuring)
                .PermitReentry(ChargingLimitsTrigger.Cancel);

            // _Running:
            _workflow.Configure(ChargingLimitsState._Running)
                .Permit(ChargingLimitsTrigger.Cancel, ChargingLimitsState.NotRunning);

            // From SetInitialLimits:...
            _workflow.Configure(ChargingLimitsState.SetInitialLimits)
                .OnEntry(OnSetInitialLimits)
                .SubstateOf(ChargingLimitsState._Running)
                .Ignore(ChargingLimitsTrigger.NoCurrent)
                .PermitReentry(ChargingLimitsTrigger.SetInitialLimits)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.StartMeasuringCurrent);

            // From SetInitialLimitsAndStartMeasuring:...
            _workflow.Configure(ChargingLimitsState.SetInitialLimitsAndStartMeasuring)
                .OnEntry(OnSetInitialLimitsAndStartMeasuring)
                .SubstateOf(ChargingLimitsState._Running)
                .Permit(ChargingLimitsTrigger.NoCurrent, ChargingLimitsState.NoCurrentAtMeasuringMin)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.StartMeasuringCurrent);
    
            // _MeasuringMinimums:
            _workflow.Configure(ChargingLimitsState._MeasuringMinimums)
                .SubstateOf(ChargingLimitsState._Running)
                .Permit(ChargingLimitsTrigger.NoCurrent, ChargingLimitsState.NoCurrentAtMeasuringMin);

            // From StartMeasuringCurrent:...
            _workflow.Configure(ChargingLimitsState.StartMeasuringCurrent)
                .OnEntry(OnStartMeasuringCurrent)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.MeasureCurrent, ChargingLimitsState.MeasuringCurrent);

            // From MeasuringCurrent:...
            _workflow.Configure(ChargingLimitsState.MeasuringCurrent)
                .OnEntry(CheckMeasuredCurrent)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .PermitReentry(ChargingLimitsTrigger.MeasureCurrent)
                .Permit(ChargingLimitsTrigger.MeasuringCurrentComplete, ChargingLimitsState.MeasuringCurrentComplete);

            // From MeasuringCurrentComplete:...
            _workflow.Configure(ChargingLimitsState.MeasuringCurrentComplete)
                .OnEntry(OnMeasuringCurrentComplete)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.MinimumDiscovered, ChargingLimitsState.WaitingForMaxDiscovery)
                .Permit(ChargingLimitsTrigger.AllLimitsDiscovered, ChargingLimitsState.NotRunning)
                .Permit(ChargingLimitsTrigger.StartMeasuringZoePowerFactor, ChargingLimitsState.StartMeasuringZoePowerFactor);

            // From NoCurrentAtMeasuringMin:...
            _workflow.Configure(ChargingLimitsState.NoCurrentAtMeasuringMin)
                .OnEntry(OnNoCurrentWhenMeasuringMin)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.NoCurrent)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.StartMeasuringCurrent);

            // From StartMeasuringZoePowerFactor:...
            _workflow.Configure(ChargingLimitsState.StartMeasuringZoePowerFactor)
                .OnEntry(OnStartMeasuringZoePowerFactor)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.MeasuringZoePowerFactorComplete, ChargingLimitsState.MeasuringZoePowerFactorComplete);

            // From MeasuringZoePowerFactorComplete:...
            _workflow.Configure(ChargingLimitsState.MeasuringZoePowerFactorComplete)
                .OnEntry(OnMeasuringZoePowerFactorComplete)
                .SubstateOf(ChargingLimitsState._MeasuringMinimums)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Ignore(ChargingLimitsTrigger.MeasuringZoePowerFactorComplete)
                .Permit(ChargingLimitsTrigger.MinimumDiscovered, ChargingLimitsState.WaitingForMaxDiscovery)
                .Permit(ChargingLimitsTrigger.StartMaximumDiscovery, ChargingLimitsState.StartMaximumDiscovery);

            // From WaitingForMaxDiscovery:...
            _workflow.Configure(ChargingLimitsState.WaitingForMaxDiscovery)
                .OnEntry(OnWaitingForMaxDiscovery)
                .SubstateOf(ChargingLimitsState._Running)
                .Ignore(ChargingLimitsTrigger.NoCurrent)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.StartMaximumDiscovery, ChargingLimitsState.StartMaximumDiscovery);

            // From StartMaximumDiscovery:...
            _workflow.Configure(ChargingLimitsState.StartMaximumDiscovery)
                .OnEntry(OnStartMaximumDiscovery)
                .SubstateOf(ChargingLimitsState._Running)
                .Permit(ChargingLimitsTrigger.NoCurrent, ChargingLimitsState.MaxDiscoveryWaitingForCurrent)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.StartedMeasuringMaxCurrent);

            // From MaxDiscoveryWaitingForCurrent:...
            _workflow.Configure(ChargingLimitsState.MaxDiscoveryWaitingForCurrent)
                .OnEntry(OnWaitingForMaximumDiscovery)
                .SubstateOf(ChargingLimitsState._Running)
                .Ignore(ChargingLimitsTrigger.NoCurrent)
                .Permit(ChargingLimitsTrigger.CurrentDetected, ChargingLimitsState.StartedMeasuringMaxCurrent);

            // From StartedMeasuringMaxCurrent:...
            _workflow.Configure(ChargingLimitsState.StartedMeasuringMaxCurrent)
                .OnEntry(OnStartedMeasuringMaxCurrent)
                .SubstateOf(ChargingLimitsState._Running)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.CheckMaxCurrent, ChargingLimitsState.FinishingMeasuringMaxCurrent)
                .Permit(ChargingLimitsTrigger.NoCurrent, ChargingLimitsState.MaxDiscoveryWaitingForCurrent);

            // From FinishingMeasuringMaxCurrent:...
            _workflow.Configure(ChargingLimitsState.FinishingMeasuringMaxCurrent)
                .OnEntry(OnFinishingMeasuringMaxCurrent)
                .SubstateOf(ChargingLimitsState._Running)
                .Ignore(ChargingLimitsTrigger.CurrentDetected)
                .Permit(ChargingLimitsTrigger.NoCurrent, ChargingLimitsState.MaxDiscoveryWaitingForCurrent)
                .Permit(ChargingLimitsTrigger.AllLimitsDiscovered, ChargingLimitsState.NotRunning);
        }

        /// <summary>
        /// Continues straight into maximum discovery if it was requested while minimum discovery
        /// was still running; otherwise the machine waits here for StartMaximumDiscovery.
        /// </summary>
        private void OnWaitingForMaxDiscovery()
        {
            if (_shouldMeasureMaximum)
            {
                Apply(ChargingLimitsTrigger.StartMaximumDiscovery);
            }
        }

        /// <summary>
        /// Restores the placeholder limits (minimum and maximum both 15A, no phase, maximum not
        /// fixed) and sets HasChanged, which the public methods return.
        /// </summary>
        private void ResetLimits()
        {
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.NotStarted;
            DiscoveredLimits.VehicleMinCurrentA = MinCurrentForZoe;
            DiscoveredLimits.VehicleMaxCurrentA = MinCurrentForZoe;
            DiscoveredLimits.PhaseUsedByVehicle = PhaseUsed.None;
            DiscoveredLimits.IsVehicleMaxCurrentFixed = false;
            DiscoveredLimits.IsVehicleResponsive = true;
            DiscoveredLimits.HasChanged = true;
            
            // Both register writes happen while InputLock is held. Any evseId other than Evse1Id
            // is written to the EVSE 2 registers.
            lock (_modbus.InputLock)
            {
                if (_evseId == EvseIds.Evse1Id)
                {
                    _modbus.SetInput(InputRegister.Evse1EvPhaseUsed, (ushort)PhaseUsedExtension.ToBackwardCompatiblePhaseUsed(DiscoveredLimits.PhaseUsedByVehicle));
                    _modbus.SetInput(InputRegister.Evse1EvMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                }
                else
                {
                    _modbus.SetInput(InputRegister.Evse2EvPhaseUsed, (ushort)PhaseUsedExtension.ToBackwardCompatiblePhaseUsed(DiscoveredLimits.PhaseUsedByVehicle));
                    _modbus.SetInput(InputRegister.Evse2EvMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                }
            }
        }

        /// <summary>
        /// Performs the same actions as SetInitialLimits. The difference lies in the transitions:
        /// in this state NoCurrent moves to NoCurrentAtMeasuringMin instead of being ignored.
        /// </summary>
        private void OnSetInitialLimitsAndStartMeasuring()
        {
            OnSetInitialLimits();
        }

        /// <summary>
        /// Asks the meter service to report when consumption appears. A
        /// CurrentDetectedInternalEvent for this EVSE is what ProcessEvents turns into
        /// CurrentDetected, which restarts measurement.
        /// </summary>
        private void OnNoCurrentWhenMeasuringMin()
        {
            _energyMeterService.ReportWhenConsumptionDetected();
        }

        /// <summary>
        /// Replaces any pending timer with the one-shot check timer. When it rings, CheckMaxCurrent
        /// moves the machine to FinishingMeasuringMaxCurrent.
        /// </summary>
        private void OnStartedMeasuringMaxCurrent()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }
            _expectedTimerId = _timerService.AddTimer(new TimerSpecification { Description = "Check max current", Type = TimerType.ChargingLimitsWorkflowCheckMaxCurrent, DueTime = CheckMaxCurrentInterval, RemoveTimerAfterRing = true, IsAligned = false });
        }

        /// <summary>
        /// NoCurrent is ignored in NotRunning, SetInitialLimits and the waiting states. During
        /// minimum measurement it leads to NoCurrentAtMeasuringMin, and during maximum discovery it
        /// leads to MaxDiscoveryWaitingForCurrent.
        /// </summary>
        public bool VehicleSuspendedCharging()
        {
            DiscoveredLimits.HasChanged = false;
            
            Apply(ChargingLimitsTrigger.NoCurrent);

            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Decides the final maximum from the stored _current, which this method does not refresh
        /// from the meter.
        /// </summary>
        private void OnFinishingMeasuringMaxCurrent()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }

            float currentA = new Phase3(_current).Max();
            
            // Below 1A the car is treated as no longer charging, and NoCurrent sends the machine
            // back to wait for current.
            if (currentA < ZeroCurrentCutoff)
            {
                _log.Debug("OnMeasuringMaximumCurrent: current too small ({0}) => triggering NoCurrent", currentA);
                Apply(ChargingLimitsTrigger.NoCurrent); // Car has stopped charging
                return;
            }

            // The maximum is the larger of the session peak and the current reading. For example,
            // a session peak of 13.2A and a reading of 12.8A give 13.2A.
            float vehicleActualMaxA = Utils.Max(_energyMeterService.GetMaxSessionCurrent(), currentA);

            DiscoveredLimits.VehicleMaxCurrentA = vehicleActualMaxA;
            DiscoveredLimits.IsVehicleMaxCurrentFixed = true;
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.Finished;
            // The transition to NotRunning runs ResetWorkflow, which clears the timer and counters
            // but not DiscoveredLimits. The register write below still uses the value stored just
            // before.
            Apply(ChargingLimitsTrigger.AllLimitsDiscovered);
            
            lock (_modbus.InputLock)
            {
                InputRegister register = _evseId == EvseIds.Evse1Id ? InputRegister.Evse1EvMaxCurrent : InputRegister.Evse2EvMaxCurrent;
                _modbus.SetInput(register, DiscoveredLimits.VehicleMaxCurrentA);
            }
        }

        /// <summary>
        /// Drops the pending timer and waits for consumption; the resulting CurrentDetected
        /// restarts the maximum measurement.
        /// </summary>
        private void OnWaitingForMaximumDiscovery()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }
            _energyMeterService.ReportWhenConsumptionDetected();
        }

        /// <summary>
        /// The target is the lowest of the connector's configured maximum, the cable rating and the
        /// caller's limit. Example: custom 32A, single-phase limit 20A, vehicle on L1 only, cable
        /// 32A and limit 25A give 20A.
        /// </summary>
        private void OnStartMaximumDiscovery()
        {
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.DiscoveringMaximum;

            int cableMaxA = _connector.Status.CableMaxCurrent;
            EvsesSettings evse = ChargePointSettingsProvider.Settings.Evses;
            EvseSettings evseSettings = evse.GetEvseById(_evseId);
            ConnectorSettings connectorSettings = evse.GetConnectorById(_connector.ConnectorId);
            int customMaxA = connectorSettings.CustomMaxCurrent;

            // The single-phase limit applies if the grid connection is single-phase or the vehicle
            // was seen drawing on exactly one phase.
            if (connectorSettings.UseDifferentLimitForSinglePhaseCharging)
            {
                if (evseSettings.GridConnection.ConnectedToASinglePhase || IsPhaseUsedSinglePhase(DiscoveredLimits.PhaseUsedByVehicle))
                {
                    customMaxA = connectorSettings.CustomMaxCurrentSinglePhase;
                }
            }
            
            short targetCurrentA = (short)Utils.Min(customMaxA, cableMaxA, _maxCurrentLimit);

            _log.Debug("OnStartMaximumDiscovery.SetChargingCurrent: {0}", targetCurrentA);            
            _connector.SetChargingCurrent(targetCurrentA);

            // Uses the stored _current rather than a new reading. Exactly 1.0A counts as no
            // current here, because the test is strictly greater than the cutoff.
            var currentA = new Phase3(_current).Max();
            Apply(currentA > ZeroCurrentCutoff ? ChargingLimitsTrigger.CurrentDetected : ChargingLimitsTrigger.NoCurrent);
        }

        /// <summary>
        /// Renders the machine's configuration as a DOT graph. On failure it returns a one-node
        /// graph naming the exception type, so callers always get a graph string.
        /// </summary>
        internal string GetWorkflowGraph()
        {
            try
            {
                return UmlDotGraph.Format(_workflow.GetInfo());
            }
            catch (Exception ex)
            {
                _log.Error(ex, "GetWorkflowGraph failed.");
                return "digraph {\"" + ex.GetType() + "\";}";
            }
        }

        

        /// <summary>
        /// Any exception from Fire is logged and swallowed, including one for a trigger the current
        /// state does not handle and one thrown by nested entry actions, so callers carry on.
        /// </summary>
        private void Apply(ChargingLimitsTrigger trigger)
        {
            try
            {
                _log.Debug($"Applying {trigger} to state {_workflowState}");
                _workflow.Fire(trigger);
            }
            catch (Exception e)
            {
                _log.Error(e, $"Could not apply trigger {trigger} to state {_workflowState}. If you see this, the calling class probably didn't do everything that it should have (didn't call SetInitialLimits or Cancel) and this warning is a good thing. First think about fixing THAT code, not this workflow!");
            }
        }

        /// <summary>
        /// Checks CanFire first so that an unsuitable state returns false without an error log.
        /// Exceptions also give false.
        /// </summary>
        private bool ApplyIfPossible(ChargingLimitsTrigger trigger)
        {
            try
            {
                _log.Debug($"Applying {trigger} to state {_workflowState}");
                if (!_workflow.CanFire(trigger))
                {
                    return false;
                }

                _workflow.Fire(trigger);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Runs on every entry to NotRunning, including Cancel re-entry and completion, and at the
        /// start of OnSetInitialLimits. It clears only the run-time measuring state.
        /// </summary>
        private void ResetWorkflow()
        {
            _log.Info("ResetWorkflow called");
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
                _expectedTimerId = 0;
            }
            _measuringCurrentCounter = 0;
            _current = default(Phase3N);
            _maxCurrentLimit = 0;
            _shouldMeasureMaximum = false;
        }

        /// <summary>
        /// Starts minimum discovery from fresh placeholders. The vehicle's phase is unknown at this
        /// point, so only a single-phase grid connection selects the single-phase connector limit.
        /// </summary>
        private void OnSetInitialLimits()
        {
            ResetWorkflow();
            ResetLimits();
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.DiscoveringMinimum;

            int cableMaxA = _connector.Status.CableMaxCurrent;
            
            EvsesSettings evse = ChargePointSettingsProvider.Settings.Evses;
            EvseSettings evseSettings = evse.GetEvseById(_evseId);
            ConnectorSettings connectorSettings = evse.GetConnectorById(_connector.ConnectorId);

            int connectorMaxCurrent =
                evseSettings.GridConnection.ConnectedToASinglePhase &&
                connectorSettings.UseDifferentLimitForSinglePhaseCharging ?
                    connectorSettings.CustomMaxCurrentSinglePhase :
                    connectorSettings.CustomMaxCurrent;

            // Example: connector 32A and cable 32A give 15A, while a 13A cable gives 13A. The cast
            // to short assumes the minimum fits.
            short targetCurrentA = (short)Utils.Min(MinCurrentForZoe, connectorMaxCurrent, cableMaxA);
            
            _log.Debug("SetInitialLimits (cableMax: {0}, connectorMax: {1}, minForZoe: {2}) result: {3}A", cableMaxA, connectorMaxCurrent, MinCurrentForZoe, targetCurrentA);
            
            _connector.SetChargingCurrent(targetCurrentA);
            // Arms the consumption report so that CurrentDetected can move the machine on to
            // StartMeasuringCurrent.
            _energyMeterService.ReportWhenConsumptionDetected();
        }

        /// <summary>
        /// Starts a periodic 2-second timer that stays registered after each ring. Each ring fires
        /// MeasureCurrent, which enters MeasuringCurrent or re-enters it and so runs
        /// CheckMeasuredCurrent again.
        /// </summary>
        private void OnStartMeasuringCurrent()
        {
            DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.DiscoveringMinimum;
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }
            
            _expectedTimerId = _timerService.AddTimer(new TimerSpecification
            {
                Description = "ChargingLimitsWorkflow.MeasuringCurrent",
                DueTime = TimeSpan.FromSeconds(2),
                Period = TimeSpan.FromSeconds(2),
                RemoveTimerAfterRing = false,
                IsAligned = false,
                Type = TimerType.ChargingLimitsWorkflowMeasureCurrent
            });
        }

        /// <summary>
        /// HasChanged is cleared first, so the result shows whether any event's actions set it.
        /// Exceptions are caught per event, so one bad event, such as an unmapped timer type from
        /// ToTrigger, does not stop the rest.
        /// </summary>
        public bool ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            DiscoveredLimits.HasChanged = false;

            foreach (var @event in events)
            {
                try
                {
                    // Only the ring of the currently owned timer is used; rings of replaced timers
                    // fall through and are ignored.
                    if (@event is TimerRingInternalEvent te && te.TimerId == _expectedTimerId)
                    {
                        // Workflow timer
                        ChargingLimitsTrigger trigger = ToTrigger(te.TimerSpecification.Type);
                        Apply(trigger);
                    }
                    else if (@event is CurrentDetectedInternalEvent pde)
                    {
                        // Detected current
                        if (pde.EvseId == _evseId)
                        {
                            Apply(ChargingLimitsTrigger.CurrentDetected);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error(e, "Exception while processing event {0}", @event.Serialize());
                }
            }

            return DiscoveredLimits.HasChanged;
        }


        /// <summary>
        /// Maps each workflow timer type to the trigger its ring stands for; any other type throws.
        /// </summary>
        private static ChargingLimitsTrigger ToTrigger(TimerType timerType)
        {
            switch (timerType)
            {
                case TimerType.ChargingLimitsWorkflowMeasureCurrent: return ChargingLimitsTrigger.MeasureCurrent;
                case TimerType.ChargingLimitsWorkflowMeasureZoePowerFactor: return ChargingLimitsTrigger.MeasuringZoePowerFactorComplete;
                case TimerType.ChargingLimitsWorkflowCheckMaxCurrent: return ChargingLimitsTrigger.CheckMaxCurrent;
                default:
                    throw new ArgumentOutOfRangeException(nameof(timerType));
            }
        }

        /// <summary>
        /// Samples taken while the connector is in any other state are skipped without counting,
        /// and the periodic timer keeps ringing.
        /// </summary>
        private void CheckMeasuredCurrent()
        {
            // Don't measure current if car is not in state "Waiting for charging to start" and "Charging"
            if (_connector.Status.State != ConnectorStateEnum.WaitingForCarToStart && _connector.Status.State != ConnectorStateEnum.Charging)
            {
                return;
            }
            
            _measuringCurrentCounter++;
            (Phase3N current, DataQuality dataQuality) = _energyMeter.GetCurrent();
            _current = current;
            // The logged sample number is zero-based, one less than the counter.
            _log.Verbose("CheckMeasuredCurrent #{0} current: {1}", _measuringCurrentCounter - 1, JsonHelper.Serialize(_current));
            // After 10 counted samples the timer is removed and measurement completes with the
            // last reading.
            if (_measuringCurrentCounter >= MeasuringCurrentCounterMax)
            {
                _timerService.RemoveTimer(_expectedTimerId);
                _expectedTimerId = 0;    
                _measuringCurrentCounter = 0;
                Apply(ChargingLimitsTrigger.MeasuringCurrentComplete);
            }
            else
            {
                // Above 10A on any phase, measurement completes at once. For example, 12A on the
                // third sample completes it, and OnMeasuringCurrentComplete removes the timer.
                if (_current.Max() > 10f)
                {
                    Apply(ChargingLimitsTrigger.MeasuringCurrentComplete);
                }
            }
        }

        /// <summary>
        /// The last reading decides the outcome. No phase in use means NoCurrent. Up to 10A the
        /// limits are fixed at 6 to 10A and discovery finishes. Above 10A the power factor decides
        /// between the ZOE probe and a provisional maximum.
        /// </summary>
        private void OnMeasuringCurrentComplete()
        {
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
                _expectedTimerId = 0;
            }
            float currentA = _current.Max();
            PhaseUsed phaseUsed = GetPhaseUsed(_current);


            if (phaseUsed == PhaseUsed.None) // Car not charging
            {
                Apply(ChargingLimitsTrigger.NoCurrent);
                return;
            }

            if (currentA <= 10f)
            {
                MinimumDiscovered(6f, 10f, phaseUsed, true);
            }
            else
            {
                float powerFactor = _energyMeter.GetPowerFactor().Item1.Total;
                _log.Debug("OnMeasuringCurrentComplete Total Power Factor: {0}", powerFactor);
                // Example: a power factor of 0.95 with a last target of 15A gives a minimum of 6A
                // and a provisional, unfixed maximum of 15A. A power factor of 0.8 starts the
                // probe instead.
                if (Math.Abs(powerFactor) < 0.9f)
                {
                    Apply(ChargingLimitsTrigger.StartMeasuringZoePowerFactor);
                }
                else
                {
                    MinimumDiscovered(6f, _connector.LastChargingCurrentTarget, phaseUsed, false);
                }
            }
        }

        /// <summary>
        /// Lowers the target to 14A and arms a one-shot 6-second timer whose ring fires
        /// MeasuringZoePowerFactorComplete.
        /// </summary>
        private void OnStartMeasuringZoePowerFactor()
        {
            _log.Debug("OnStartMeasuringZoePowerFactor.SetChargingCurrent: {0}", MinCurrentForZoe - 1);
            _connector.SetChargingCurrent(MinCurrentForZoe - 1);
            if (_expectedTimerId != 0)
            {
                _timerService.RemoveTimer(_expectedTimerId);
            }

            _expectedTimerId = _timerService.AddTimer(new TimerSpecification { Description = "ChargingLimitsWorkflow.MeasuringZoePowerFactor", Type = TimerType.ChargingLimitsWorkflowMeasureZoePowerFactor, DueTime = TimeSpan.FromSeconds(6), RemoveTimerAfterRing = true });
        }

        /// <summary>
        /// Reads the power factor and current again at the lowered target.
        /// </summary>
        private void OnMeasuringZoePowerFactorComplete()
        {
            float powerFactor = _energyMeter.GetPowerFactor().Item1.Total;
            (Phase3N current, DataQuality dataQuality) = _energyMeter.GetCurrent();
            _current = current;
            _log.Debug("OnMeasuringZoePowerFactorComplete Total Power Factor: {0}", powerFactor);
            // Example: a power factor of 0.8 with phases at 13.9, 13.8 and 0A gives a minimum of
            // 15A and a maximum of 15A. A power factor of 0.9 gives a minimum of 6A and a maximum
            // of 13.9A.
            float minimumA = Math.Abs(powerFactor) < 0.85f ? MinCurrentForZoe : 6f;
            float vehicleMaxA = Utils.Max(minimumA, _current.L1, _current.L2, _current.L3);
            PhaseUsed phaseUsed = GetPhaseUsed(_current);
            MinimumDiscovered(minimumA, vehicleMaxA, phaseUsed, false);
        }

        /// <summary>
        /// Stores the limits, publishes phase and maximum to Modbus, and then either finishes (back
        /// to NotRunning) or waits for maximum discovery when the maximum is not fixed.
        /// </summary>
        private void MinimumDiscovered(float minCurrentA, float maxCurrentA, PhaseUsed phaseUsed, bool isMaxCurrentFixed)
        {
            DiscoveredLimits.VehicleMinCurrentA = minCurrentA;
            DiscoveredLimits.VehicleMaxCurrentA = maxCurrentA;
            DiscoveredLimits.PhaseUsedByVehicle = phaseUsed;
            DiscoveredLimits.IsVehicleMaxCurrentFixed = isMaxCurrentFixed;
            
            lock (_modbus.InputLock)
            {
                if (_evseId == EvseIds.Evse1Id)
                {
                    _modbus.SetInput(InputRegister.Evse1EvPhaseUsed, (ushort)PhaseUsedExtension.ToBackwardCompatiblePhaseUsed(DiscoveredLimits.PhaseUsedByVehicle));
                    _modbus.SetInput(InputRegister.Evse1EvMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                }
                else
                {
                    _modbus.SetInput(InputRegister.Evse2EvPhaseUsed, (ushort)PhaseUsedExtension.ToBackwardCompatiblePhaseUsed(DiscoveredLimits.PhaseUsedByVehicle));
                    _modbus.SetInput(InputRegister.Evse2EvMaxCurrent, DiscoveredLimits.VehicleMaxCurrentA);
                }
            }

            if (isMaxCurrentFixed)
            {
                DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.Finished;
                _log.Info("Car minimum discovered: {0}", JsonHelper.Serialize(DiscoveredLimits));
                Apply(ChargingLimitsTrigger.AllLimitsDiscovered);
            }
            else
            {
                DiscoveredLimits.DiscoveryStep = ChargingLimitsDiscoveryStep.WaitingToDiscoverMaximum;
                _log.Info("Car minimum discovered: {0}", JsonHelper.Serialize(DiscoveredLimits));
                Apply(ChargingLimitsTrigger.MinimumDiscovered);
            }
        }

        #endregion

        #region Item Methods

        /// <summary>
        /// Permitted only from NotRunning or SetInitialLimits. Elsewhere Apply logs the failure and
        /// the state stays as it was.
        /// </summary>
        public bool SetInitialLimits()
        {
            // Will trigger an OnSetInitialLimits, which will change the state
            DiscoveredLimits.HasChanged = false;
            Apply(ChargingLimitsTrigger.SetInitialLimits);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Reads the meter now. If no phase is in use it only sets initial limits; otherwise
        /// CurrentDetected from NotRunning enters SetInitialLimitsAndStartMeasuring.
        /// </summary>
        public bool StartLimitDiscovery()
        {
            _log.Debug("StartLimitDiscovery called");
            DiscoveredLimits.HasChanged = false;
            (Phase3N current, DataQuality dataQuality) = _energyMeter.GetCurrent();
            _current = current;
            PhaseUsed phaseUsed = GetPhaseUsed(_current);
            Apply(phaseUsed == PhaseUsed.None ? ChargingLimitsTrigger.SetInitialLimits : ChargingLimitsTrigger.CurrentDetected);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Ignored unless minimum discovery is running or done. The limit and the request flag are
        /// stored before the trigger so that OnStartMaximumDiscovery, or a later
        /// OnWaitingForMaxDiscovery, can use them.
        /// </summary>
        public void StartMaximumDiscovery(int maxCurrentLimit)
        {
            _log.Debug("StartMaximumDiscovery called");

            if (DiscoveredLimits.DiscoveryStep == ChargingLimitsDiscoveryStep.Finished || DiscoveredLimits.DiscoveryStep == ChargingLimitsDiscoveryStep.NotStarted)
            {
                _log.Warn("Workflow is in state {0}. StartMaximumDiscovery request will be ignored.", DiscoveredLimits.DiscoveryStep);
                return;
            }

            _maxCurrentLimit = maxCurrentLimit;
            _shouldMeasureMaximum = true;
            
            // Only WaitingForMaxDiscovery and MeasuringZoePowerFactorComplete permit this trigger.
            // In other states the flag alone defers the start.
            if (!ApplyIfPossible(ChargingLimitsTrigger.StartMaximumDiscovery))
            {
                _log.Info("StartMaximumDiscovery is not possible at the moment (state is {0}). Maximum discovery will start once minimum discovery is complete.", _workflowState.Value);
            }
        }
        
        /// <summary>
        /// From any running state this returns to NotRunning; in NotRunning it re-enters and runs
        /// ResetWorkflow again.
        /// </summary>
        public bool CancelLimitDiscovery()
        {
            DiscoveredLimits.HasChanged = false;
            Apply(ChargingLimitsTrigger.Cancel);
            return DiscoveredLimits.HasChanged;
        }

        /// <summary>
        /// Delegates to Phase3N with the same 1A cutoff that the rest of the workflow uses.
        /// </summary>
        private static PhaseUsed GetPhaseUsed(Phase3N current)
        {
            return current.GetPhaseUsed(ZeroCurrentCutoff);
        }

        /// <summary>
        /// True only for a single phase; None and multi-phase values are false.
        /// </summary>
        private static bool IsPhaseUsedSinglePhase(PhaseUsed phase)
        {
            return phase == PhaseUsed.L1 || phase == PhaseUsed.L2 || phase == PhaseUsed.L3;
        }

        #endregion

        #region Auxiliar

        /// <summary>
        /// The underscore-prefixed states are only parents for shared transitions; no transition
        /// targets them directly.
        /// </summary>
        private enum ChargingLimitsState
        {
            NotRunning = 0,
            _Running,
            SetInitialLimits,
            SetInitialLimitsAndStartMeasuring,
            _MeasuringMinimums,
            StartMeasuringCurrent,
            MeasuringCurrent,
            MeasuringCurrentComplete,
            StartMeasuringZoePowerFactor,
            MeasuringZoePowerFactorComplete,
            NoCurrentAtMeasuringMin,
            WaitingForMaxDiscovery,
            StartMaximumDiscovery,
            MaxDiscoveryWaitingForCurrent,
            StartedMeasuringMaxCurrent,
            FinishingMeasuringMaxCurrent
        }

        /// <summary>
        /// Some triggers come from public methods, some from timer rings through ToTrigger, and the
        /// rest are fired by entry actions.
        /// </summary>
        private enum ChargingLimitsTrigger
        {
            CurrentDetected,
            NoCurrent,
            SetInitialLimits,
            MeasureCurrent,
            MeasuringCurrentComplete,
            StartMeasuringZoePowerFactor,
            MeasuringZoePowerFactorComplete,
            MinimumDiscovered,
            StartMaximumDiscovery,
            CheckMaxCurrent,
            AllLimitsDiscovered,
            Cancel
        }

        #endregion
    }
}
