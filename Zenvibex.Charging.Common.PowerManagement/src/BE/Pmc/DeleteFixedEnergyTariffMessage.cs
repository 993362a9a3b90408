/*
 * Asks to delete the fixed energy tariff with the given id; the response returns a Success flag.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class DeleteFixedEnergyTariffRequest : RequestBase
    {
        public Int64 FixedEnergyTariffId;
    }

    public class DeleteFixedEnergyTariffResponse : ResponseBase
    {
        public Boolean Success;
    }
}
