/*
 * Declares operations to check for, create, read and write an integer version.
 */
namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IVersionRepository
    {
        bool TableExists();
        int Get();

        void Set(int version);

        void CreateVersionTable(int version);
    }
}
