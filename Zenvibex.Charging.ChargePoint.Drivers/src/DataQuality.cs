namespace Zenvibex.Charging.ChargePoint.Drivers
{
    /// <summary>
    /// Quality tag returned with each reading; only Good marks the accompanying value as usable.
    /// </summary>
    public enum DataQuality
    {
        NoCommunication = 0,
        Good = 1,
        DriverCommunicationFailure = 2,
        AfeSystemFault = 3
    }
}
