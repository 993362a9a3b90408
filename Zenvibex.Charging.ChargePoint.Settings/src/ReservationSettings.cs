/*
 * Holds one reservation value, kept as a string and null by default.
 */
using Zenvibex.Charging.Common.Settings;


namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class ReservationSettings
    {
        [RestartRequired]
        public string TimeWaitingForUser { get; set; }
    }
}
