namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Unknown is zero; the numbering differs from ChargePointStatus, so map members by name.
    /// </summary>
    public enum EvseState
    {
        Unknown = 0,
        Available = 1,
        Preparing = 2,
        Charging = 3,
        SuspendedEVSE = 4,
        SuspendedEV = 5,
        Finishing = 6,
        Reserved = 7,
        Unavailable = 8,
        Faulted = 9
    }
}
