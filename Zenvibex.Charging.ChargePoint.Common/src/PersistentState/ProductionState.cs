/*
 * Three production stages numbered 0 to 2. Done equals InUse.
 */
namespace Zenvibex.Charging.ChargePoint.Common.PersistentState
{
    public enum ProductionState
    {
        FirstInstallation,
        InTesting,
        InUse,
        Done = InUse
    }
}
