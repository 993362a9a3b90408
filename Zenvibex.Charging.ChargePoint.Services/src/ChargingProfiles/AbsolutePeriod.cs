/*
 * Pairs a time span from Begin up to End with a charging profile and one of its schedule periods,
 * so callers can check which period covers a given time.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.BE;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    public class AbsolutePeriod
    {
        public DateTime Begin;
        public DateTime End;
        public ChargingProfile Profile;
        public ChargingSchedulePeriod ProfilePeriod;

        public bool Covers(DateTime time)
        {
            // Half-open interval: a time equal to End is outside, so two adjacent periods sharing
            // a boundary never both cover it.
            return Begin <= time && time < End;
        }

        public override string ToString()
        {
            return String.Format("Begin: {0}, End: {1}, Profile: {2}, Limit: {3}",
                Begin, End, Profile.ChargingProfileId, ProfilePeriod.Limit);
        }
    }
}
