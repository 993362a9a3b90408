/*
 * Declares operations on FixedEnergyTariff records keyed by a long id. Delete and update return a
 * bool, and save returns a long.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using System.Collections.Generic;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public interface IFixedEnergyTariffRepository
    {
        bool DeleteTariff(long fixedEnergyTariffId);

        FixedEnergyTariff GetTariff(long fixedEnergyTariffId);

        IList<FixedEnergyTariff> ListTariffs();

        long SaveTariff(FixedEnergyTariff tariff);

        bool UpdateTariff(FixedEnergyTariff tariff);

    }
}
