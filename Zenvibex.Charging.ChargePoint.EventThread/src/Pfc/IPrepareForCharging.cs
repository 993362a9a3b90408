/*
 * Declares the HLC state enum and a subscriber contract. Initialize takes a session token shell
 * and an IPfcToEvseCommunicator, IsOperative is settable, and GetInfo returns a
 * PrepareForChargingInfo.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;

namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    internal enum HlcStateEnum
    {
        WaitingForFirstRequest,
        TimeoutBeforeStart,
        TimeoutDuringCommunication,
        Processing,
        SwitchedToLlc
    }

    internal interface IPrepareForCharging: IInternalEventSubscriber
    {
        void Initialize(SessionTokenShell sessionTokenShell, IPfcToEvseCommunicator pfcToEvseCommunicator);
        bool IsOperative { get; set; }
        PrepareForChargingInfo GetInfo();
    }
}
