namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingSessionStatus
    {
        /// <summary>
        /// Starts at 1, so zero never names a session status.
        /// </summary>
        Preparing = 1,       
        Charging,
        SuspendedByEVSEPowerManagement,
        SuspendedByEV,
        Finishing,
        Finished,

        // Other names for the members above.
        Completed = Finished
    }
}
