/*
 * Sets session store intervals, the default charging mode and the default departure offset.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class SessionSettings
    {
        [TimeSpanRange(30, 3600)]
        [RestartRequired]
        public TimeSpan PowerStoreInterval { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Defaults to 15 minutes, against one minute for PowerStoreInterval.
        /// </summary>
        [TimeSpanRange(30, 3600)]
        [RestartRequired]
        public TimeSpan EnergyConsumptionStoreInterval { get; set; } = TimeSpan.FromMinutes(15);

        [EnumRange]
        public ChargingMode DefaultChargingMode { get; set; } = ChargingMode.Fast;

        /// <summary>
        /// Defaults to 360 minutes, which is six hours.
        /// </summary>
        [TimeSpanRange(600, 82800)]
        public TimeSpan DefaultDepartureOffset { get; set; } = TimeSpan.FromMinutes(360);

    }
}
