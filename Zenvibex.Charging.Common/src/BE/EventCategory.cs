/*
 * Subsystem an event comes from, numbered 1 to 12, so zero names no category.
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum EventCategory
    {
        AuthorizationStateMachine = 1,
        ChargingStateMachine,
        LowLevelCommunication,
        OCPPCommunication,
        HardwareFailure,
        WebAPI,
        OnChargerUIStateMachine,
        PowerManagement,
        SystemOperation,
        FirmwareUpdate,
        ReservationsStateMachine,
        Payment
    }
}
