using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;

namespace Zenvibex.Charging.ChargePoint.DAL
{
    /// <summary>
    /// Runs fixed SQL text for the database upgrades. Errors reach the caller unreported: the
    /// upgrade steps decide which ones they tolerate (an existing row or column), and reporting
    /// them here would move the database aside as broken.
    /// </summary>
    public class DirectCommandRepository : RepositoryBase
    {
        public DirectCommandRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        public int ExecuteNonQuery(string sql)
        {
            using (var c = CreateCommand(sql))
            {
                return c.ExecuteNonQuery();
            }
        }
    }
}
