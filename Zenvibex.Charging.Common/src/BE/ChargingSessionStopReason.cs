/*
 * Reasons a charging session ended, numbered from 1 in declaration order, so LocalStopUserLogout
 * is 1 and ChargingRefusedByBackend is 21; inserting a member renumbers every later one.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingSessionStopReason
    {
        LocalStopUserLogout = 1,
        RemoteStopByBackend,
        EmergencyStopByUser,
        EnergyLimitReached,
        FaultOccuredSystemInternalFault,
        FaultOccuredContactorTripped,
        ImmediateResetReceivedFromBackend,
        LocalUserOutOfCredit,
        LocalReboot,
        PowerLoss,
        PowerQualityBad,
        SOCLimitReached,
        TimeLimitReached,
        UnlockCommand,
        Other,
        RemotelyStopedThroughWebInterface,
        PowerManagementStoppedChargingSinceVehicleFull,
        LocalStopUserDisconnectedCableFromCharger,
        LocalStopUserDisconnectedCableFromVehicle,
        OvercurrentDetected,
        ChargingRefusedByBackend,

        // Other names for the members above.
        Local = LocalStopUserLogout,
        Remote = RemoteStopByBackend,
        RemoteReset = ImmediateResetReceivedFromBackend,
        /// <summary>
        /// EVDisconnected maps only to the vehicle-side cable disconnect, not the charger-side one.
        /// </summary>
        EVDisconnected = LocalStopUserDisconnectedCableFromVehicle,
        EVSEMalfunction = FaultOccuredSystemInternalFault,
        OvercurrentProtection = OvercurrentDetected,
        DurationLimitReached = TimeLimitReached,
        DeAuthorized = ChargingRefusedByBackend,
        OperatorIntervention = RemotelyStopedThroughWebInterface
    }
}
