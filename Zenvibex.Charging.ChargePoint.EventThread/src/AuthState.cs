/*
 * Three plain enums with no behavior of their own. Member values follow declaration order from
 * zero, so a default AuthState or AuthTrigger is Idle and a default ChargePointState is Unknown.
 */
namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal enum AuthState
    {
        Idle,
        WaitingForAuthResponse,
        AuthorizationAccepted,
        AuthorizationFailed,
        FinishingCableInCar,
        ChargerInFault,
    }

    internal enum AuthTrigger
    {
        Idle,
        CableDisconnected,
        ChargingFinished,
        AuthorizationStarted,
        AuthorizationFailed,
        AuthorizationAccepted,
        RemoteStartAuthorized,
        AuthorizedByPayment,
        AuthorizationCancelled,
        ReservedByAnotherUser,
    }

    internal enum ChargePointState
    {
        Unknown,
        Available,
        Unavailable,
        Faulted,
    }
}
