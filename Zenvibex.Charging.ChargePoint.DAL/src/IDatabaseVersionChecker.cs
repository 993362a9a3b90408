/*
 * Declares one parameterless operation that callers invoke to upgrade the database when needed.
 */
namespace Zenvibex.Charging.ChargePoint.DAL
{
    public interface IDatabaseVersionChecker
    {
        void UpgradeIfNeeded();
    }
}
