using System;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// This class stores Pfc session specific information
    /// </summary>
    internal class PfcSession
    {
        public Authentication? Authentication { get; set; }

        /// <summary>
        /// Stays at its default value until the caller sets it.
        /// </summary>
        public DateTime VehicleConnectedTime { get; set; }

        public DateTime ProposedDepartureTime { get; set; }

        /// <summary>
        /// Departure time. Has to be null while state is WaitingForDeparture
        /// </summary>
        public DateTime? SelectedDepartureTime { get; set; }

        /// <summary>
        /// Will be set to null after this service is no longer available,
        /// thus user will have to use tap-in
        /// </summary>
        public ChargingMode? ChargingMode { get; set; }

        public int CableConnectedTimerId { get; set; }

        public long ChargingAuthorizationId { get; set; }

        /// <summary>
        /// The proposed departure is now plus the configured offset, rounded up to the half hour.
        /// For example, 14:10 plus 2 h gives 16:10, which becomes 16:30.
        /// </summary>
        public PfcSession()
        {
            DateTime departureTime = DateTime.UtcNow + 
                                     ChargePointSettingsProvider.Settings.Session.DefaultDepartureOffset;
            
            departureTime = departureTime.AlignedUp(TimeSpan.FromMinutes(30));

            ProposedDepartureTime = departureTime;
            // Left null so the session starts waiting for the user to choose a departure time.
            SelectedDepartureTime = null;
        }

    }
}
