using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Charger status as the connector status registers report it.
    /// </summary>
    public enum ChargerStatus
    {
        Available
    }

    public static class ChargerStatusExtension
    {
        /// <summary>
        /// The number the status registers carry for a status: the connector state the EVSE
        /// writes into the same registers.
        /// </summary>
        public static ConnectorStateEnum ToPreviousEnumState(this ChargerStatus status)
        {
            switch (status)
            {
                case ChargerStatus.Available:
                    return ConnectorStateEnum.Available;
                default:
                    return ConnectorStateEnum.Unknown;
            }
        }
    }
}
