/*
 * Power-management handlers for a master switch, a max-output change, a max-current measurement, a
 * departure-time prediction response and a disconnect, with Start taking the IPMCommunicator to
 * use.
 */
using System;

using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.Services.PowerManagement
{
    public interface IPowerManagementServiceLogic
    {
        /// <summary>
        /// Its signature matches EventHandler, so it can subscribe to the communicator's master
        /// events.
        /// </summary>
        void OnMasterSwitched(object sender, EventArgs args);

        void OnSetChargeCurrentOutput(object sender, SetConnectorMaxOutputEventArgs args);

        void OnMeasureMaxCurrent(object sender, MeasureMaxCurrentEventArgs args);

        void OnGetDepartureTimePrediction(GetChargingUserDepartureTimeResponse response);

        void OnDisconnect(object sender, EventArgs args);

        void Start(IPMCommunicator pmCommunicator);

        void Stop();
    }
}
