/*
 * Sends a tariff to save; the response returns a FixedEnergyTariff object.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class SaveFixedEnergyTariffRequest : RequestBase
    {
        public FixedEnergyTariff Tariff;
    }

    public class SaveFixedEnergyTariffResponse : ResponseBase
    {
        public FixedEnergyTariff Tariff;
    }
}
