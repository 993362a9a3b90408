namespace Zenvibex.Charging.Common.BE
{
    public enum ConnectorStateEnum
    {
        /// <summary>
        /// Unknown is zero, so a connector with no state set reads as Unknown.
        /// </summary>
        Unknown = 0,
        SocketAvailable,
        WaitingForVehicleToBeConnected,
        WaitingForVehicleToStart,
        Charging,
        ChargingPausedByEv,
        ChargingPausedByEvse,
        ChargingEnded,
        ChargingFault,
        UnpausingCharging,
        Unavailable,
        WakeUpInProgress
    }
}
