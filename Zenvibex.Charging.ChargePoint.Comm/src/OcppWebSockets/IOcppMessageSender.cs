using System;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    /// <summary>
    /// Blocking OCPP-J sender to one central system, with the connection's lifecycle.
    /// </summary>
    public interface IOcppMessageSender
    {
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
        void StartWebsocketsCommunication();
        void StopWebsocketsCommunication();
        TResponse SendMessageToCentre<TResponse>(OcppAction ocppAction, object request, TimeSpan timeout) where TResponse : class;
    }
}
