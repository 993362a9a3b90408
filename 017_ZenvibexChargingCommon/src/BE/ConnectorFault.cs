namespace Zenvibex.Charging.Common.BE
{
    public enum ConnectorFault
    {
        /// <summary>
        /// NoFault is zero, so a default value means no fault. Values follow declaration order, so
        /// new members belong at the end.
        /// </summary>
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
        LeakageDetected_AC,
        LeakageDetected_DC,
        LeakageDetectionTestFailed,
        BenderTestSucceeded,
        ProtectionTripped,
        LeakageDetectionError
    }
}
