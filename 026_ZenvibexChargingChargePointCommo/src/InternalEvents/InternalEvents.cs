using System.Collections.Concurrent;

namespace Zenvibex.Charging.ChargePoint.Common.InternalEvents
{
    public enum TaskInternalEventStatus
    {
        Running,
        Completed,
        Exception,
        Aborted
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
        ConnectorDidntLock
    }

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
        AdjustCurrentFromPower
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
        Modbus
    }

    public enum ChangedSetting
    {
        CustomMaxCurrent,
        CustomMaxCurrentSinglePhase,
        UseDifferentLimitForSinglePhaseCharging
    }
}
