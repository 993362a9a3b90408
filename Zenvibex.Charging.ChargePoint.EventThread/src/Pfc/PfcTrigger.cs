/*
 * Declares one internal enum of trigger values for authorization, cable and status events.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
     enum PfcTrigger
     {
        PfcEnded,
        AuthCancelled,
        AuthAccepted,
        AuthReserved,
        CableInSocketGained,
        CableInSocketLost,


        /// <summary>
        /// No values are assigned, so members number from zero in order, and inserting one shifts
        /// every later value.
        /// </summary>
        Status_Available,
        Status_WaitingForCableInCar,
        Status_WaitingForCarToStart,
        Status_Charging,
        Status_ChargingPaused,

        CableInCarGained,

        CableInCarLost
     }
}
