/*
 * Declares loading and saving of a single PeriodP value.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface ISessionDurationRepository
    {
        PeriodP Get();

        void Save(PeriodP p);

    }
}
