/*
 * Drives the charging current of one connector. Power-management setpoints arrive per source, and
 * the lowest one becomes the desired current, with watt setpoints first converted to amps; with no
 * setpoint, the hardware maximum is used. SetCurrent clamps that current to vehicle and hardware
 * limits, then writes it to the connector, the energy meter service and a Modbus input register.
 * Requests made while limit discovery has not passed its minimum step, or while initial charging
 * runs, are held and retried on each ProcessEvents cycle. Initialize must run before any current
 * is calculated or set.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using static Zenvibex.Charging.Common.BE.PhaseUsedExtension;

namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    internal class ConnectorLogic : IConnectorLogic, IInternalEventSubscriber
    {
        private readonly ILogger _log;
        private readonly int _evseId;
        private readonly IChargingLimitsWorkflow _chargingLimitsWorkflow;
        private readonly IInitialChargingTracker _initialCharging;
        private readonly IModbusServer _modbusServer;
        /// <summary>
        /// Configured cap, applied with Math.Min only while DecreaseMaxCurrent(true) is in force.
        /// </summary>
        private readonly int _decreaseMaxCurrent;
        /// <summary>
        /// Fallback cap from the Modbus settings; when it is null, SetCurrentDueToModbusComm does
        /// nothing and the flag below stays false.
        /// </summary>
        private readonly int? _modbusLimitedCurrent;
        private bool _useModbusLimitedCurrent;

        private IEnergyMeterService _energyMeterService;
        /// <summary>
        /// Latest postponed request. Each new postponed request replaces it, and it is cleared once
        /// applied.
        /// </summary>
        private DesiredCurrent _desiredChargingCurrent;
        private int _customMaxCurrent;
        private int _customMaxCurrentSinglePhase;
        private bool _useDifferentLimitForSinglePhaseCharging;
        private bool _useDecreaseMaxCurrent;

        private readonly IConnector _connector;
        /// <summary>
        /// Same object as the workflow's DiscoveredLimits, so the workflow's updates are seen here
        /// directly; the public ChargingLimits property hands out clones instead.
        /// </summary>
        private readonly ChargingLimits _chargingLimits;
        /// <summary>
        /// Newest setpoint per source; CalculateDesiredCurrent takes the lowest of them. Cleared on
        /// StopCharging.
        /// </summary>
        private readonly Dictionary<SetpointSource, Setpoint> _pmDesiredCurrent = new Dictionary<SetpointSource, Setpoint>();

        public ConnectorLogic(int evseId, IConnectorsController controller, IConnector connector, IChargingLimitsWorkflow chargingLimitsWorkflow, IInitialChargingTracker initialChargingTracker,
            IModbusServer modbusServer)
        {
            _log = LoggerFactory.CreateLogger("ConnectorLogic " + connector.ConnectorId);
            _evseId = evseId;
            _chargingLimitsWorkflow = chargingLimitsWorkflow;
            _modbusServer = modbusServer;

            this._connector = connector;
            ConnectorId = connector.ConnectorId;
            // Assumes connector ids start at 1 and follow the order of controller.Connectors.
            LastState = controller.Connectors[connector.ConnectorId - 1].Status;
            _chargingLimits = chargingLimitsWorkflow.DiscoveredLimits;
            _initialCharging = initialChargingTracker;

            var connSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(connector.ConnectorId);
            _customMaxCurrent = connSettings.CustomMaxCurrent;
            _customMaxCurrentSinglePhase = connSettings.CustomMaxCurrentSinglePhase;
            _useDifferentLimitForSinglePhaseCharging = connSettings.UseDifferentLimitForSinglePhaseCharging;

            _decreaseMaxCurrent = ChargePointSettingsProvider.Settings.Aux.DecreaseMaxCurrent;
            _useDecreaseMaxCurrent = false;

            _modbusLimitedCurrent = ChargePointSettingsProvider.Settings.SmartHome.ModbusOp.CommunicationLostFallbackCurrent;
            _useModbusLimitedCurrent = false;
        }

        /// <summary>
        /// Must be called before any path that reaches the energy meter service, because
        /// CalculateDesiredCurrent and SetCurrent use that field, which is null until this runs.
        /// </summary>
        public void Initialize(IEnergyMeter energyMeter, IEnergyMeterService energyMeterService)
        {
            _energyMeterService = energyMeterService;
            _chargingLimitsWorkflow.Initialize(energyMeter, energyMeterService);
        }

        public void StartCharging()
        {
            _connector.StartCharging(_connector.DefaultStateMachine, _connector.Locking.ShouldLockPlug(ChargePointSettingsProvider.Settings.Authorization.Type));
        }

        public void StartChargingOnAll()
        {
            _connector.StartChargingOnAll(_connector.DefaultStateMachine, _connector.Locking.ShouldLockPlug(ChargePointSettingsProvider.Settings.Authorization.Type));
        }

        public void TripRCD()
        {
            _connector.TripRCD();
        }

        /// <summary>
        /// Clearing the setpoints makes the next calculation fall back to the hardware maximum. The
        /// Modbus target register is zeroed directly, without going through SetCurrent.
        /// </summary>
        public void StopCharging()
        {
            _initialCharging.Reset();
            _connector.StopCharging();
            _pmDesiredCurrent.Clear();

            lock (_modbusServer.InputLock)
            {
                // Connector 1 uses the first register; any other id uses the second.
                var current_reg = (ConnectorId == 1) ? InputRegister.LogicTargetChargingCurrent : InputRegister.LogicTargetChargingCurrent_2;
                _modbusServer.SetInput(current_reg, 0);
            }
        }

        public bool SetAvailable()
        {
            return _connector.SetAvailable();
        }

        public bool SetUnavailable()
        {
            _initialCharging.Reset();
            return _connector.SetUnavailable();
        }

        public bool Unlock()
        {
            return _connector.Unlock();
        }

        public void UnlockLid()
        {
            _connector.UnlockLid();
        }

        public bool HasPermanentCable => _connector.Type == ConnectorType.PermanentCable;
        public ConnectorState LastState { get; private set; }
        public ChargingLimits ChargingLimits => _chargingLimits.Clone();
        public int  ConnectorId { get; }

        public int LastChargingCurrentSetpoint => _connector.LastChargingCurrentTarget;

        public void CurrentDetected()
        {
            _initialCharging.CurrentDetected();
        }

        /// <summary>
        /// Discovery starts only from NotStarted; a running or finished discovery is left alone and
        /// only logged.
        /// </summary>
        public void StartChargingLimitsDiscovery()
        {
            if (_chargingLimits.DiscoveryStep != ChargingLimitsDiscoveryStep.NotStarted)
            {
                _log.Info("StartChargingLimitsDiscovery: DiscoveryStep is already {0}. Will not restart discovery.", _chargingLimits.DiscoveryStep);
                return;
            }

            _chargingLimitsWorkflow.StartLimitDiscovery();
        }

        /// <summary>
        /// Initial-charging tracking is reset in every case. The workflow is cancelled only while
        /// discovery is past NotStarted and not yet Finished.
        /// </summary>
        public void CancelChargingLimitsDiscovery()
        {
            _initialCharging.Reset();

            if ((_chargingLimits.DiscoveryStep != ChargingLimitsDiscoveryStep.NotStarted) && (_chargingLimits.DiscoveryStep != ChargingLimitsDiscoveryStep.Finished))
            {
                _chargingLimitsWorkflow.CancelLimitDiscovery();
            }
        }

        public void ProcessEvents(List<InternalEvent> events, ConnectorState[] connectorStatuses)
        {
            // connectorStatuses is indexed by ConnectorId - 1, as in the constructor.
            var nextState = connectorStatuses[_connector.ConnectorId - 1];

            var limitsChanged = false;
            // Initial limits are set only on the change from unplugged to plugged, so this check
            // must run before LastState is overwritten.
            if (!LastState.PlugConnectedIntoVehicle && nextState.PlugConnectedIntoVehicle)
                limitsChanged = _chargingLimitsWorkflow.SetInitialLimits();

            LastState = nextState;
            _log.Debug("LastState: " + LastState.State);


            // The |= keeps a true result from SetInitialLimits even when the workflow itself
            // reports no change.
            limitsChanged |= _chargingLimitsWorkflow.ProcessEvents(events, connectorStatuses);
            if (limitsChanged)
            {
                _log.Debug("ChargingLimits discovered so far: {0}", JsonHelper.Serialize(_chargingLimits));
                // The event is appended to the caller's list, so the list handed to the
                // initial-charging check below already contains it.
                events.Add(new ChargingLimitsDiscoveredInternalEvent(ConnectorId));
            }

            _initialCharging.HasInitialChargingFinished(events);

            // Retries a postponed request. It is applied only if discovery and initial charging no
            // longer block it; otherwise it stays stored.
            if (_desiredChargingCurrent != null)
            {
                SetDesiredChargingCurrent(null, "Replay", "ProcessEvents");
            }
        }

        public void ConnectorMaxOutputReceived(ConnectorMaxOutputInternalEvent connectorMaxOutput)
        {
            // Events for other connectors are ignored.
            if (connectorMaxOutput.ConnectorId != ConnectorId)
                return;

            // An identical setpoint from the same source is dropped, so repeats neither recompute
            // nor resend the current.
            if (_pmDesiredCurrent.TryGetValue(connectorMaxOutput.Setpoint.Source, out var existing) && existing.Equals(connectorMaxOutput.Setpoint))
                return;

            _pmDesiredCurrent[connectorMaxOutput.Setpoint.Source] = connectorMaxOutput.Setpoint;

            var (desiredCurrent, source) = CalculateDesiredCurrent();
            SetDesiredChargingCurrent(desiredCurrent, source, $"ConnectorMaxOutput ({connectorMaxOutput.Setpoint.Source})");
        }

        public void AdjustCurrentFromPower()
        {
            var (desiredCurrent, source) = CalculateDesiredCurrent();
            SetDesiredChargingCurrent(desiredCurrent, source, "AdjustCurrentFromPower");
        }

        public void ChargingModeChanged(ChargingMode chargingMode)
        {
            _log.Verbose("ChargingModeChanged({0})", chargingMode);
        }

        /// <summary>
        /// Only the three per-connector current settings are handled; other changes are ignored.
        /// The current is recomputed only when a value really differs from the cached copy.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        public void ReloadSetting(ChangedSetting changedSetting)
        {
            try
            {
                switch (changedSetting)
                {
                    case ChangedSetting.CustomMaxCurrent:
                    case ChangedSetting.CustomMaxCurrentSinglePhase:
                    case ChangedSetting.UseDifferentLimitForSinglePhaseCharging:
                        var connSettings = ChargePointSettingsProvider.Settings.Evses.GetConnectorById(ConnectorId);
                        bool chargingSettingsChanged = (_customMaxCurrent != connSettings.CustomMaxCurrent) ||
                                  (_customMaxCurrentSinglePhase != connSettings.CustomMaxCurrentSinglePhase) ||
                                  (_useDifferentLimitForSinglePhaseCharging != connSettings.UseDifferentLimitForSinglePhaseCharging);

                        _customMaxCurrent = connSettings.CustomMaxCurrent;
                        _customMaxCurrentSinglePhase = connSettings.CustomMaxCurrentSinglePhase;
                        _useDifferentLimitForSinglePhaseCharging = connSettings.UseDifferentLimitForSinglePhaseCharging;
                        if (chargingSettingsChanged)
                        {
                            var (desiredCurrent, source) = CalculateDesiredCurrent();
                            SetDesiredChargingCurrent(desiredCurrent, source, "ReloadSetting sets desired charging current");
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not reload setting: " + changedSetting.ToString());
            }
        }

        /// <summary>
        /// Turns the cap from the Aux settings on or off and re-applies the current at once.
        /// </summary>
        public void DecreaseMaxCurrent(bool value)
        {
            _useDecreaseMaxCurrent = value;

            var (desiredCurrent, source) = CalculateDesiredCurrent();
            SetDesiredChargingCurrent(desiredCurrent, source, "DecreaseMaxCurrent sets desired charging current");
        }

        public void SetCurrentDueToModbusComm(bool value)
        {
            // Without a configured fallback current, the flag is never set.
            if (!_modbusLimitedCurrent.HasValue)
            { return; }

            _useModbusLimitedCurrent = value;
            var (desiredCurrent, source) = CalculateDesiredCurrent();
            SetDesiredChargingCurrent(desiredCurrent, source, "SetCurrentDueToModbusComm");
        }

        public void MeasureMaxCurrent(int maxCurrentLimit)
        {
            _chargingLimitsWorkflow.StartMaximumDiscovery(maxCurrentLimit);
        }

        private class DesiredCurrent
        {
            public int Value;
            public string Source;
            public DateTime Timestamp;
        }

        /// <summary>
        /// A null desiredCurrent means retry the stored request. Requests are postponed, replacing
        /// any earlier one, while discovery is NotStarted or DiscoveringMinimum, or while initial
        /// charging runs. A retry in those states leaves the stored request untouched. Otherwise
        /// the given or stored value goes to SetCurrent.
        /// </summary>
        private void SetDesiredChargingCurrent(int? desiredCurrent, string source, string caller)
        {
            var thisIsReplay = (desiredCurrent == null);
            // A retry with nothing stored does nothing.
            if (thisIsReplay && this._desiredChargingCurrent == null)
                return;

            _log.Debug("SetDesiredChargingCurrent caller: {0} thisIsReplay: {1} desiredCurrent: {2} _desiredChargingCurrent: {3}", 
                caller, thisIsReplay.ToString(), desiredCurrent, JsonHelper.Serialize(this._desiredChargingCurrent));

            if ((_chargingLimits.DiscoveryStep == ChargingLimitsDiscoveryStep.DiscoveringMinimum) || (_chargingLimits.DiscoveryStep == ChargingLimitsDiscoveryStep.NotStarted))
            {
                if (thisIsReplay)
                    return;

                _log.Verbose("Postponed {0} A from {1} triggered by {2}. Discovery is in {3}.", desiredCurrent, source, caller, _chargingLimits.DiscoveryStep);
                this._desiredChargingCurrent = new DesiredCurrent
                {
                    Value = desiredCurrent.Value,
                    Source = source,
                    Timestamp = DateTime.UtcNow,
                };
            }
            else if (_initialCharging.IsInitialChargingRunning)
            {
                if (thisIsReplay)
                    return;

                _log.Verbose("Postponed {0} A from {1} triggered by {2}. Initial charging is running.", desiredCurrent, source, caller);
                this._desiredChargingCurrent = new DesiredCurrent
                {
                    Value = desiredCurrent.Value,
                    Source = source,
                    Timestamp = DateTime.UtcNow,
                };
            }
            else
            {
                if (thisIsReplay)
                {
                    desiredCurrent = this._desiredChargingCurrent.Value;
                    _log.Verbose("Retrying {0} A from {1} (at {2} UTC) triggered by {3}", this._desiredChargingCurrent.Value, this._desiredChargingCurrent.Source, this._desiredChargingCurrent.Timestamp, caller);
                }
                else
                {
                    _log.Verbose("Applying {0} A from {1} triggered by {2}", desiredCurrent, source, caller);
                }

                // Cleared before SetCurrent so that a stored request is applied only once.
                this._desiredChargingCurrent = null;
                SetCurrent(desiredCurrent.Value, caller);
            }
        }

        /// <summary>
        /// Returns the lowest current among the sources that carry a value, with that source's
        /// name. When no source carries a value, it returns the hardware maximum with the source
        /// "HardwareMax".
        /// </summary>
        private (int, string) CalculateDesiredCurrent()
        {
            Setpoint? min = null;
            int? minCurrent = null;
            Phase3? voltage = null;
            foreach (var (src, point) in _pmDesiredCurrent)
            {
                if (!point.Current.HasValue)
                    continue;
                var current = point.Current.Value;

                // Watt setpoints become amps by dividing by the voltage, weighted per phase by
                // PhaseUsedByVehicle and summed. For example, 6900 W over a sum of 690 V gives 10
                // A, and the int cast also turns 6950 W into 10 A.
                if (point.Unit == ChargingRateUnitType.Watts)
                {
                    // The meter is sampled at most once per call, and the voltage is reused for
                    // later watt setpoints.
                    var bar = voltage ?? (voltage = _energyMeterService.GetSample().Voltage).Value;
                    current = (int)(current / (bar * _chargingLimits.PhaseUsedByVehicle.Unit()).Sum());
                }

                // The strict < keeps the source enumerated first when two currents tie.
                if (!minCurrent.HasValue || current < minCurrent.Value)
                {
                    min = point;
                    minCurrent = current;
                }
            }

            if (min == null || !minCurrent.HasValue)
            {
                var hardware = (int)GetHardwareMaxCurrent();
                _log.Debug("TargetCurrent from hardware, current:{0}", hardware);
                return (hardware, "HardwareMax");
            }

            _log.Debug("TargetCurrent from {0}, current:{1}", min.Value.Source, minCurrent.Value);
            return (minCurrent.Value, min.Value.Source.ToString());
        }

        /// <summary>
        /// With a vehicle plugged in, the cable rating, cut by the decrease cap when that is in
        /// force, is bounded by the custom maximum. The single-phase maximum is used instead when
        /// that option is on and either the grid connection or the vehicle is single-phase. For
        /// example, a 32 A cable, a 16 A decrease cap in force and a 20 A custom maximum give 16 A.
        /// When unplugged, only the settings and the decrease cap count.
        /// </summary>
        private float GetHardwareMaxCurrent()
        {
            var evsesSettings = ChargePointSettingsProvider.Settings.Evses;
            var e = evsesSettings.GetEvseById(_evseId);
            var c = evsesSettings.GetConnectorById(ConnectorId);

            if (LastState.PlugConnectedIntoVehicle)
            {
                int cableMaxCurrent = _connector.Status.CableMaxCurrent;
                int evseMaxCurrent = _useDecreaseMaxCurrent ? Math.Min(cableMaxCurrent, _decreaseMaxCurrent) : cableMaxCurrent;

                if (c.UseDifferentLimitForSinglePhaseCharging)
                {
                    if (e.GridConnection.ConnectedToASinglePhase || ChargingLimits.PhaseUsedByVehicle.NumberOfPhases() == NumberOfPhases.OnePhase)
                    {
                        return Math.Min(evseMaxCurrent, c.CustomMaxCurrentSinglePhase);
                    }
                }

                return Math.Min(evseMaxCurrent, c.CustomMaxCurrent);
            }
            else
            {
                if(c.UseDifferentLimitForSinglePhaseCharging && e.GridConnection.ConnectedToASinglePhase)
                    return _useDecreaseMaxCurrent ? Math.Min(c.CustomMaxCurrentSinglePhase, _decreaseMaxCurrent ) : c.CustomMaxCurrentSinglePhase;

                return _useDecreaseMaxCurrent ? Math.Min(c.CustomMaxCurrent, _decreaseMaxCurrent) : c.CustomMaxCurrent;
            }
        }

        /// <summary>
        /// Values below VehicleMinCurrentA become 0, which means pause, and values above the
        /// hardware maximum become that maximum. With a 6 A minimum and 16 A maximum, 4 A gives 0
        /// and 20 A gives 16 A.
        /// </summary>
        private void SetCurrent(int desiredCurrent, string caller)
        {
            var minCurrent = _chargingLimits.VehicleMinCurrentA;
            var maxCurrent = GetHardwareMaxCurrent();

            short currentSetpoint;
            if (desiredCurrent < minCurrent)
                currentSetpoint = 0;
            else if (desiredCurrent > maxCurrent)
                currentSetpoint = (short)maxCurrent;
            else
                currentSetpoint = (short)desiredCurrent;

            var previousSetpoint = _connector.LastChargingCurrentTarget;
            var maxCurrentInfo = _useDecreaseMaxCurrent ? "DecreaseChargingCurrent is set" : "";
            var infoPartState = currentSetpoint == 0 ? "Charging will be paused." : "";

            // Applied after the range clamp, so a 10 A fallback turns 16 A into 10 A, and a
            // fallback of 0 pauses through the zero branch below.
            if (_modbusLimitedCurrent.HasValue && _useModbusLimitedCurrent)
            {
                currentSetpoint = (short)Math.Min(currentSetpoint, _modbusLimitedCurrent.Value);
            }

            _log.Debug($"SetCurrent(desiredCurrent: {desiredCurrent}, caller: {caller})\n" +
                       $"ChargingLimits discovery     : {_chargingLimits.DiscoveryStep}\n" +
                       $"IsInitialChargingRunning     : {_initialCharging.IsInitialChargingRunning}\n" +
                       $"VehicleMinCurrentA           : {minCurrent}A\n" +
                       $"Max current (cable&connector): {maxCurrent}A, {maxCurrentInfo}\n" +
                       $"Previous setpoint was        : {previousSetpoint}A\n" +
                       $"Current will be set to       : {currentSetpoint}A {infoPartState}");

            // For zero, the current is set to 0, and the session is suspended only in the
            // charging-type states listed.
            if (currentSetpoint == 0)
            {
                _connector.SetChargingCurrent(0);

                if (LastState.State == ConnectorStateEnum.Charging ||
                    LastState.State == ConnectorStateEnum.VehicleNotDetectedWhileCharging ||
                    LastState.State == ConnectorStateEnum.ACResetAfterVehicleConnected_FaultRecovery ||
                    LastState.State == ConnectorStateEnum.ACResetAfterVehicleConnected)
                {
                    _connector.SuspendCharging();
                }
            }
            else
            {
                _connector.SetChargingCurrent(currentSetpoint);

                // A non-zero setpoint resumes the session only from SuspendedOnPause.
                if (LastState.State == ConnectorStateEnum.SuspendedOnPause)
                {
                    _connector.ResumeCharging();
                }
            }

            // The energy meter service and the Modbus register both receive the final setpoint,
            // after all caps.
            _energyMeterService.SetCurrentLimit(currentSetpoint);

            // Register writes go through the server's InputLock, as in StopCharging.
            lock (_modbusServer.InputLock)
            {
                var current_reg = (_connector.ConnectorId == 1) ? InputRegister.LogicTargetChargingCurrent : InputRegister.LogicTargetChargingCurrent_2;
                _modbusServer.SetInput(current_reg, currentSetpoint);
            }
        }
    }
}
