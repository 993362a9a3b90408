using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Gui.Common
{
    /// <summary>
    /// Reply to ScreenSaverScreenRequest for the requested point. Fields are public and unset by
    /// default, so ChargerState and GuiChargingMode hold their enum defaults unless assigned.
    /// </summary>
    public class ScreenSaverScreenResponse
    {
        /// <summary>
        /// The state of the selected charger
        /// </summary>
        public ChargerState ChargerState;

        /// <summary>
        /// True if the charger is reserved for somebody/thing, false otherwise
        /// If ChargerState is Reserved, then this should be false.
        /// </summary>
        public bool IsReserved;
        /// <summary>
        /// The data of the EVSE we are in
        /// </summary>
        public EvseData Evse;

        /// <summary>
        /// The charging mode the display should present.
        /// </summary>
        public ChargingMode GuiChargingMode;

    }
}
