/*
 * Connector states numbered 0 to 8; NotAvailable is an alias, so it parses and compares as
 * Unavailable (8).
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum ChargePointStatus
    {
        Available = 0,
        Preparing = 1,
        Charging = 2,
        SuspendedEV = 3,
        SuspendedEVSE = 4,
        Finishing = 5,
        Reserved = 6,
        Faulted = 7,
        Unavailable = 8,

        // Other names for the members above.
        NotAvailable = Unavailable
    }
}
