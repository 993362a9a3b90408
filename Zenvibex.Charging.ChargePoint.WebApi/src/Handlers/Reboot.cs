using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// Restarts the charge point through the event thread, which stops sessions first.
    /// </summary>
    internal class Reboot : RequestHandler
    {
        public HttpResponse PostReboot(HttpRequest request, Query query)
        {
            InternalEventQueueAccessProvider.Get().Enqueue(new ChargePointRebootRequestedInternalEvent(ChargePointStopReason.UserRequestedReset));
            return BuildSuccessResponse(0);
        }
    }
}
