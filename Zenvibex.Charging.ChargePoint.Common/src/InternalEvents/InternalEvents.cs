/*
 * Defines the value sets that the charge point's internal events carry: task progress, connector
 * signals and faults, timer kinds, event priority, setpoint origin and changed settings. Several
 * enums give one value more than one name, so code using different vocabularies still compares
 * equal. For example, value 1 of ConnectorEventType answers to CableInSocketGained,
 * PlugConnectedIntoCharger, CableInSocketStateChanged_In and CableDetected. Because aliases share
 * a value, a switch cannot list two names of one value as separate cases, and ToString on such a
 * value may return any of its names.
 */
using System.Collections.Concurrent;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    /// <summary>
    /// Running through Aborted take 0 to 3, and the three aliases reuse 0, 1 and 2. A member
    /// appended after Failed without an initializer would get Exception + 1 = 3 and collide with
    /// Aborted.
    /// </summary>
    public enum TaskInternalEventStatus
    {
        Running,
        Completed,
        Exception,
        Aborted,
        Processing = Running,
        Finished = Completed,
        Failed = Exception
    }

    public enum ConnectorEventType
    {
        /// <summary>
        /// None is the default value, so an uninitialised event field reads as no event.
        /// </summary>
        None,
        CableInSocketGained,
        CableInSocketLost,
        CableInCarGained,
        CableInCarLost,
        CarReadyGained,
        CarReadyLost,
        ContactorOn,
        ContactorOff,
        FeedbackPhase1Gained,
        FeedbackPhase1Lost,
        FeedbackPhase2Gained,
        FeedbackPhase2Lost,
        FeedbackPhase3Gained,
        FeedbackPhase3Lost,
        InFaultGained,
        InFaultLost,
        StateChanged,
        LeakageDetected_AC,
        LeakageDetected_DC,

        /// <summary>
        /// Entries from here on are fault and diagnostic conditions rather than plain signal gains
        /// and losses.
        /// </summary>
        ContactorWelding,
        LeakageDetectionError,
        CpVoltageOutOfRange,
        DiodeInCarMalfunction,
        CpLineGroundingFault,
        CriticalError,
        PpLineOutOfRange,
        PhasesLostDuringCharging,
        LeakageDetectionTestFailed,
        BenderTestSucceeded,
        ProtectionTripped,

        /// <summary>
        /// Failures of actions the charge point itself requested.
        /// </summary>
        ContactorNotTurnOn,
        /// <summary>
        /// ConnectorDidntLock is the last distinct automatic value, 32, counting from None at 0
        /// with each earlier non-alias entry adding one.
        /// </summary>
        ConnectorDidntLock,

        // the names the connector event checker emits
        NoEvent = None,
        PlugConnectedIntoCharger = CableInSocketGained,
        PlugDisconnectedFromCharger = CableInSocketLost,
        PlugConnectedIntoVehicle = CableInCarGained,
        PlugDisconnectedFromVehicle = CableInCarLost,
        CarReadyReceived = CarReadyGained,
        CarNotReadyReceived = CarReadyLost,
        ContactorClosed = ContactorOn,
        ContactorOpened = ContactorOff,
        L1Feedback = FeedbackPhase1Gained,
        L1FeedbackOff = FeedbackPhase1Lost,
        L2Feedback = FeedbackPhase2Gained,
        L2FeedbackOff = FeedbackPhase2Lost,
        L3Feedback = FeedbackPhase3Gained,
        L3FeedbackOff = FeedbackPhase3Lost,
        FaultActive = InFaultGained,
        FaultInactive = InFaultLost,
        StateChange = StateChanged,

        // the names the prepare-for-charging flow reads
        CableInSocketStateChanged_In = CableInSocketGained,
        CableInSocketStateChanged_Out = CableInSocketLost,
        ReasonForTerminationGained = CableInCarGained,
        ReasonForTerminationLost = CableInCarLost,
        connectorStateChanged = StateChanged,

        // the names the EVSE reads
        CableDetected = CableInSocketGained,
        PlugIn = CableInCarGained,
        Unplugged = CableInCarLost,
        VehicleConnected = ContactorOn,
        PreviousLeakageNotSolved = LeakageDetected_AC,
        DopErrorChargingInterrupt = LeakageDetected_DC,
        WieldingContactors = ContactorWelding,
        DopError = LeakageDetectionError,
        CPShortCircuit = CpVoltageOutOfRange,
        DiodeMalfunction = DiodeInCarMalfunction,
        LineGroundingFault = CpLineGroundingFault,
        PPError = PpLineOutOfRange,
        PhaseLost = PhasesLostDuringCharging,
        PreStartDopError = LeakageDetectionTestFailed,
        PreStartDopIsOk = BenderTestSucceeded,
        OverCurrentDrop = ProtectionTripped,
        ContactorNotConnected = ContactorNotTurnOn,
        /// <summary>
        /// An automatic member takes the previous member's value plus one, even when that member is
        /// an alias. Without this initializer the value would be ContactorNotConnected + 1 = 32,
        /// the same as ConnectorDidntLock. The explicit 33 starts fresh values past every name
        /// above, so CableAccepted gets 34 and OverCurrentError ends at 49.
        /// </summary>
        ContactorCommunicationFault = ConnectorDidntLock + 1,
        CableAccepted,
        WaitingForPlugging,

        // connector fault codes the checker reports
        EmergencyButtonPressed,
        NotAuthorizedError,
        CarNotReadyError,
        MeterInterfaceTimeoutError,
        SystemError,
        ConfigurationInconsistentError,
        ChargingTimeout,
        MaxSessionTimeReachedError,
        ConnectorLockedError,
        VehicleCircuitProblemError,
        PowerSurveyError,
        EVSEOverTemperature,
        LockErrorProblem,
        OverCurrentError
    }

    /// <summary>
    /// Members take 0 to 9, and the aliases below only reuse these values. CheckMaxCurrent (6) has
    /// two aliases, ChargingLimitsWorkflowCheckMaxCurrent and CheckMaximumCurrent. OneShot equals
    /// AuthorizationTimeout, so timers started under either name cannot be told apart.
    /// </summary>
    public enum TimerType
    {
        AuthorizationTimeout,
        PfcConnectedTimeout,
        EvseDisconnectTimeout,
        MeasuringCurrent,
        MeasuringZoePowerFactorComplete,
        CheckMaxCurrent,
        InitialChargingTimeout,
        SessionRestoreCheck,
        ReportToMaster,
        AdjustCurrentFromPower,

        // the names the event thread's workflows use
        OneShot = AuthorizationTimeout,
        PfcCableConnectedTimer = PfcConnectedTimeout,
        ChargingLimitsWorkflowMeasureCurrent = MeasuringCurrent,
        ChargingLimitsWorkflowMeasureZoePowerFactor = MeasuringZoePowerFactorComplete,
        ChargingLimitsWorkflowCheckMaxCurrent = CheckMaxCurrent,
        CheckMaximumCurrent = CheckMaxCurrent,
        InitialCharging = InitialChargingTimeout,
        CurrentFromPowerAdjustment = AdjustCurrentFromPower
    }

    /// <summary>
    /// Immediate events are handled before ItCanWait events; it is also the default value.
    /// </summary>
    public enum InternalEventPriority
    {
        Immediate,
        ItCanWait
    }

    /// <summary>
    /// Identifies which mechanism supplied a current setpoint.
    /// </summary>
    public enum SetpointSource
    {
        ChargingProfiles,
        SmartCluster,
        Modbus,
        /// <summary>
        /// PowerManagement shares SmartCluster's value 1. A source appended after it without an
        /// initializer would get 2 and equal Modbus, so new members need to go before this alias or
        /// take an explicit value.
        /// </summary>
        PowerManagement = SmartCluster
    }

    /// <summary>
    /// Values run from 0 to 5 in declaration order with no aliases, so reordering entries changes
    /// what any stored number means.
    /// </summary>
    public enum ChangedSetting
    {
        CustomMaxCurrent,
        CustomMaxCurrentSinglePhase,
        UseDifferentLimitForSinglePhaseCharging,
        Lighting,
        Beeps,
        ChargingLimits
    }
}
