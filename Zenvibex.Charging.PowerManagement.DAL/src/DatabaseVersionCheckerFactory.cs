/*
 * Builds a DatabaseVersionChecker wired to the repository that VersionRepositoryFactory returns.
 */
using Zenvibex.Charging.PowerManagement.DAL.Repositories;

namespace Zenvibex.Charging.PowerManagement.DAL
{
    public static class DatabaseVersionCheckerFactory
    {
        public static IDatabaseVersionChecker Create()
        {
            return new DatabaseVersionChecker(VersionRepositoryFactory.Create());
        }
    }
}
