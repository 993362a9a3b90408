/*
 * Lists reasons a charge point stopped or restarted, numbered in declaration order from 1,
 * followed by alias names that reuse earlier values so either spelling parses to the same number.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargePointStopReason
    {
        /// <summary>
        /// Starts at 1, so a default zero value matches no named stop reason.
        /// </summary>
        PowerLoss = 1,
        RestartToUpdateFirmware,
        RestartToUpdateNetworkSettings,
        UserRequestedReset,
        ConfigurationFactoryReset,
        ConfigurationChanged,
        CenterAskedForHardReset,
        CenterAskedForSoftReset,
        NoCommunicationWithCenter,
        FatalException,
        ProgramExiting,
        ServiceWindowRequestedShutdown,
        ChargePointStartExited,
        RestartOperations,
        DatabaseError,
        DCContactorError,
        DriversReloadedByUser,
        EmergencyStop,
        Error,
        ErrorFixAttempted,
        EvDischargeRequirementFault,
        HeartbeatTimeout,
        LocalStop,
        MainBoardVoltageFault,
        ModbusCommunicationStateChange,
        NotConfigured,
        OSUpdateFailed,
        Other,
        PowerOff,
        PowerSupplyError,
        Remote,
        RemoteInitiatedPowerOff,
        RemoteInitiatedReboot,
        RemoteResetOperation,
        RfidTagCardMaintenance,
        RfidTagInvalidated,
        TimeChanged,
        TransitionFromWorkflow,
        UnexpectedExit,
        UnknownError,
        Update,
        /// <summary>
        /// As the last distinct reason it gets 42; a reason added anywhere before it would renumber
        /// it and every member in between.
        /// </summary>
        Volatile_or_potential_error,

        // Other names for the reasons above.
        PowerFailure = PowerLoss,
        /// <summary>
        /// FirmwareUpdate shares value 2 with RestartToUpdateFirmware, so turning 2 back into text
        /// may give either name.
        /// </summary>
        FirmwareUpdate = RestartToUpdateFirmware,
        Reboot = UserRequestedReset,
        FactoryReset = ConfigurationFactoryReset,
        HardReset = CenterAskedForHardReset,
        SoftReset = CenterAskedForSoftReset,
        /// <summary>
        /// Exception here is only a member name; it equals FatalException, which is 10.
        /// </summary>
        Exception = FatalException
    }
}
