namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
    /// <summary>
    /// Interface that supplies the charger status to the GUI workflow.
    /// </summary>
    public interface IGuiWorkflowFocus
    {
        /// <summary>
        /// The only member with a setter; the others only report charger status.
        /// </summary>
        int EvseId { get; set; }

        bool IsCharging { get; }

        bool IsCablePluggedInCar { get; }

        bool IsDepartureSelected { get; }

        bool IsReserved { get; }

        /// <summary>
        /// Read when the cable is plugged, to decide between Faulted and Preparing.
        /// </summary>
        bool IsInFault { get; }
    }
}
