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
        RestartOperations
    }
}
