using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    /// <summary>
    /// Provides services for the management of charging profiles.
    /// </summary>
    public interface IChargingProfileService
    {
        /// <summary>
        /// Returns false when the profile is not accepted.
        /// </summary>
        bool Insert(ChargingProfile profile);

        /// <summary>
        /// A null argument leaves that criterion out of the match.
        /// </summary>
        ClearChargingProfileStatus Remove(int? chargingProfileId, ChargingProfilePurpose? purpose, int? stackLevel);

        ChargingSchedule GetCompositeSchedule(DateTime begin, DateTime end, ChargingRateUnitType unit);

        /// <summary>
        /// Gets the current composite period. Do not use for GetCompositeSchedule() method.
        /// </summary>
        AbsolutePeriod CurrentPeriod { get; }

        /// <summary>
        /// Raised when the active composite period changes.
        /// </summary>
        event EventHandler<EdgeEventArgs> ActiveProfileChanged;

        void Start();
        void Stop();
    }
}
