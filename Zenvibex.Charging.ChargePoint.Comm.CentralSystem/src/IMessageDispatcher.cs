/*
 * Declares dispatch of an ICall, optionally to secondary servers too, returning a bool, plus core
 * injection and websockets start and stop.
 */
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    public interface IMessageDispatcher
    {
        bool Dispatch(ICall call, bool sendToSecondaryServers);
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
        void StartWebsocketsCommunication();
        void StopWebsocketsCommunication();
    }
}
