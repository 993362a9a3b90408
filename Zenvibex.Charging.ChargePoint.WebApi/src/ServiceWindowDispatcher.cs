/*
 * Routes service-window requests to three installer-only endpoints: firmware update status,
 * firmware upload, and configuration restore. The base dispatcher gets a PermissiveLoginHandler,
 * so login posts here always succeed. A configuration restore is passed to Handlers.Configuration.
 * Only when that handler answers Ok is an internal event queued that stops the charge point with
 * reason Update. Every other response is returned without queuing anything.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.WebApi.Handlers;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    public class ServiceWindowDispatcher : DispatcherBase
    {
        private readonly IInternalEventQueueAccess _internalEventQueue;
        private readonly Handlers.Configuration _configuration;
        /// <summary>
        /// One FirmwareUpdate instance serves both firmware routes.
        /// </summary>
        private readonly Handlers.FirmwareUpdate _firmwareUpdate = new();
        public ServiceWindowDispatcher(bool allowAnonymousAccess, IInternalEventQueueAccess internalEventQueue,
            DriverCollection drivers, IPrivilegeHelper privilegeHelper)
            : base(allowAnonymousAccess, new PermissiveLoginHandler(), null)
        {
            _internalEventQueue = internalEventQueue;
            _configuration = new Handlers.Configuration(drivers, privilegeHelper);

            // Each route is keyed by action name and HTTP method, and each one requires
            // OperatorRole.Installer.
            Routes = new Dictionary<Route, RouteConfig>
            {
                {
                    new Route("firmwareUpdateStatus", HttpMethod.Get),
                    new RouteConfig(_firmwareUpdate.GetStatus, OperatorRole.Installer)
                },
                {
                    new Route("firmwareUpdateUpload", HttpMethod.Post),
                    new RouteConfig(_firmwareUpdate.PostUpload, OperatorRole.Installer)
                },
                {
                    new Route("configurationRestore", HttpMethod.Post),
                    new RouteConfig(ConfigurationRestore, OperatorRole.Installer)
                },
            };
        }
        HttpResponse ConfigurationRestore(HttpRequest request, Query query)
        {
            var response = _configuration.PostRestore(request, query);
            // A non-Ok restore queues no stopping event; the restore's response is returned either
            // way.
            if (response.Status == HttpStatus.Ok)
            {
                _internalEventQueue.Enqueue(new ChargePointStoppingInternalEvent(ChargePointStopReason.Update));
            }
            return response;
        }
    }
}
