using System;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    /// <summary>
    /// OCPP-J connection to one central system: calls towards it, and the commands it sends, which
    /// go to the injected service core.
    /// </summary>
    public interface IOcppWebSocket
    {
        void Connect();
        void Close();
        Task<TResponse> Send<TResponse>(OcppAction action, object message, TimeSpan timeout) where TResponse : class;
        void InjectChargePointServiceCore(IChargePointServiceCore chargePointServiceCore);
    }
}
