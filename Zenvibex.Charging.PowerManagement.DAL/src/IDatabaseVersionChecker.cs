/*
 * Declares a single parameterless operation, UpgradeIfNeeded, which returns nothing.
 */
namespace Zenvibex.Charging.PowerManagement.DAL
{
    public interface IDatabaseVersionChecker
    {
        void UpgradeIfNeeded();

    }
}
