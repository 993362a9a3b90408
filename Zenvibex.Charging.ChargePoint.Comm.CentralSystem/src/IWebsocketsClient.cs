/*
 * Declares a websockets client that takes the charge point service core and starts and stops
 * websockets communication.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IWebsocketsClient
    {
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
        void StartWebsocketsCommunication();
        void StopWebsocketsCommunication();
    }
}
