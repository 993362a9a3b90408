/*
 * Declares loading and saving of two Phase3 lists and one Load list. Get takes the lists to fill
 * instead of returning new ones.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IHistoryRepository
    {
        void Get(IList<Phase3> consumptions, IList<Phase3> productions, IList<Load> loads);

        void Save(IList<Phase3> consumptions, IList<Phase3> productions, IList<Load> loads);

    }
}
