/*
 * Defines a charging tariff and its price entries, linked through ChargingTariffId; each price has
 * an amount per unit and an optional limit.
 */
using System;

namespace Zenvibex.Charging.Common.BE
{
    public class ChargingTariffPrice
    {
        public long ChargingTariffId;
        public float PricePerUnit;
        public long PriceUnitTypeId; // UnitType.cs -> kWh
        public float Currency;
        /// <summary>
        /// Nullable, so a price may carry no limit value.
        /// </summary>
        public float? LimitValue;
        public string LimitUnitTypeId; // UnitType.cs -> Time
    }

    public class ChargingTariff
    {
        public long ChargingTariffId;
        public string Title;
        public int OrderIndex;
        public DateTime InsertedTime;
        public long? InsertedByOperatorId;
        public bool Deleted;
    }
}
