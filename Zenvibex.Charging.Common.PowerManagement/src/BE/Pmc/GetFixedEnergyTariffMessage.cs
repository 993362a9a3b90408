/*
 * Fetches fixed energy tariffs; the id is nullable, so a request may omit it, and the response
 * returns a list.
 */
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetFixedEnergyTariffRequest : RequestBase
    {
        public Int64? FixedEnergyTariffId;
    }

    public class GetFixedEnergyTariffResponse : ResponseBase
    {
        public IList<FixedEnergyTariff> Tariffs;
    }
}
