/*
 * Sends a whole tariff object to update; the response returns a Success flag.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class UpdateFixedEnergyTariffRequest : RequestBase
    {
        public FixedEnergyTariff Tariff;
    }

    public class UpdateFixedEnergyTariffResponse : ResponseBase
    {
        public Boolean Success;
    }
}
