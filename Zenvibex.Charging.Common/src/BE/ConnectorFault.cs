/*
 * Connector fault codes numbered from 0 in declaration order, from NoFault at 0 through
 * ConnectorFault at 30, so a default-initialised value reads as no fault; inserting a member
 * shifts every later code.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ConnectorFault
    {
        NoFault,
        CpVoltageOutOfRange,
        DiodeInCarMalfunction,
        CpLineGroundingFault,
        ContactorWelding,
        ContactorNotTurnOn,
        ConnectorDidntLock,
        CriticalError,
        PpLineOutOfRange,
        PhasesLostDuringCharging,
        /// <summary>
        /// The AC and DC leakage codes are distinct values, and the aliases below map onto each one
        /// separately.
        /// </summary>
        LeakageDetected_AC,
        LeakageDetected_DC,
        LeakageDetectionTestFailed,
        BenderTestSucceeded,
        ProtectionTripped,
        LeakageDetectionError,
        AcLeakageControlError,
        DcLeakageControlError,
        CarNotReady,
        ChargingTimeout,
        ConfigurationError,
        ConnectorLocked,
        EVSEOverTemperature,
        EmergencyButton,
        MaxSessionTimeReached,
        MeterInterfaceTimeout,
        NotAuthorized,
        OverCurrent,
        PowerSurvey,
        VehicleCircuitProblem,
        ConnectorFault,

        // Other names for the members above.
        NoError = NoFault,
        None = NoFault,
        AcLeakageDetected = LeakageDetected_AC,
        DcLeakageDetected = LeakageDetected_DC,
        LockError = ConnectorDidntLock,
        ProtectionTriggered = ProtectionTripped,
        RelaisStuck = ContactorWelding,
        SystemError = CriticalError
    }
}
