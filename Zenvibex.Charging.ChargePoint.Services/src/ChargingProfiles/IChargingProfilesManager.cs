using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    /// <summary>
    /// Defines methods for charging profiles management.
    /// </summary>
    public interface IChargingProfilesManager
    {
        /// <summary>
        /// Gets the composite schedule from all valid profiles.
        /// </summary>
        /// <param name="connectorId">The connector id.</param>
        /// <param name="begin">The schedule begin.</param>
        /// <param name="end">The schedule end.</param>
        /// <param name="unit">The requested unit of measure.</param>
        Option<ChargingSchedule> GetCompositeSchedule(int connectorId, DateTime begin, DateTime end, ChargingRateUnitType unit);

        /// <summary>
        /// Installs the provided charging profile.
        /// </summary>
        /// <param name="connectorId">The connectro id.</param>
        /// <param name="profile">The profile.</param>
        ChargingProfileStatus SetChargingProfile(int connectorId, ChargingProfile profile);

        /// <summary>
        /// Removes charging profiles.
        /// </summary>
        /// <param name="chargingProfileId">Id of the profile to remove</param>
        /// <param name="purpose">The profile purpose</param>
        /// <param name="stackLevel">The profile stack level</param>
        ClearChargingProfileStatus ClearChargingProfile(int? connectorId, int? chargingProfileId, ChargingProfilePurpose? purpose, int? stackLevel);

        /// <summary>
        /// Marks the start of charging on the connector.
        /// </summary>
        void ChargingStarted(int connectorId);

        /// <summary>
        /// Marks the end of charging on the connector.
        /// </summary>
        void ChargingStopped(int connectorId);

        /// <summary>
        /// Starts the per-connector profile and alert services.
        /// </summary>
        void StartServices();
        /// <summary>
        /// Stops the services that StartServices started.
        /// </summary>
        void StopServices();
    }
}
