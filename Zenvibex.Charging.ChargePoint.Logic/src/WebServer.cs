/*
 * Builds and runs the charger's TCP/IP servers. One server always carries the web API through an
 * OperationsDispatcher, and the web service configuration is added only when the central system's
 * primary protocol is ChargePointProtocol. Under that protocol, if the charger-server port matches
 * the web port, both configurations share one server; if the ports differ, the web service gets
 * its own second server. Start and Stop walk every server, logging and skipping a failure so the
 * others still start or stop.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Web;
using Zenvibex.Charging.ChargePoint.WebApi;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;


namespace Zenvibex.Charging.ChargePoint.Logic
{
    internal class WebServer
    {
        /// <summary>
        /// Only builds the servers; Start and Stop act on them later.
        /// </summary>
        public WebServer(IChargePointServiceCore chargePointServiceCore, ChargePointSettings chargePointSettings,
            IDiagnosticEventQueue diagnosticEventQueue, DriverCollection drivers, IPrivilegeHelper privilegeHelper)
        {
            _tcpIpServers = new List<TcpIpServer>();
            SetupWebServer(chargePointServiceCore, chargePointSettings, diagnosticEventQueue, drivers, privilegeHelper);
        }

        private void SetupWebServer(IChargePointServiceCore chargePointServiceCore,
            ChargePointSettings chargePointSettings, IDiagnosticEventQueue diagnosticEventQueue,
            DriverCollection drivers, IPrivilegeHelper privilegeHelper)
        {
            var webSessionManager = new WebSessionManager();
            var powerManagementService = PowerManagementServiceProvider.GetService();
            // The anonymous-access flag from the web settings is handed to the dispatcher.
            var dispatcher = new OperationsDispatcher(webSessionManager, powerManagementService,
                chargePointServiceCore, drivers, privilegeHelper, chargePointSettings.Web.AllowAnonymousAccess);
            var webServiceConfiguration = new WebServiceConfiguration(chargePointSettings, chargePointServiceCore);
            var webApiConfiguration = new WebApiConfiguration(dispatcher);
            var handlerConfigurations = new List<IRequestHandlerConfiguration> {webApiConfiguration};

            //Add web serice to the list only if its on the same port as the CS to avoid port confilct error 
            var isCentralSystemUsingCP = chargePointSettings.CentralSystem.GetPrimaryCenterProtocol() == CentralSystemCommProtocolType.ChargePointProtocol;
            var isCentralSystemOnSamePortAsCP = chargePointSettings.CentralSystem.ChargerServer.Port == chargePointSettings.Web.Port;
            if (isCentralSystemUsingCP && isCentralSystemOnSamePortAsCP)
            {
                // Insert at index 0 places the web service ahead of the web API on the shared
                // server.
                handlerConfigurations.Insert(0, webServiceConfiguration);
            }

            _tcpIpServers.Add(new TcpIpServer(diagnosticEventQueue, handlerConfigurations, privilegeHelper));

            // With different ports, a second server carries only the web service.
            if (isCentralSystemUsingCP && !isCentralSystemOnSamePortAsCP)
            {
                _tcpIpServers.Add(new TcpIpServer(diagnosticEventQueue, new[] { webServiceConfiguration }, privilegeHelper));
            }
        }

        public void Start()
        {
            foreach (var server in _tcpIpServers)
            {
                try
                {
                    server.Start();
                }
                catch (System.Exception e)
                {
                    // A failure is logged and the loop moves on to the next server.
                    _log.Error(e, "Error starting TcpIpServer");
                }
            }
        }

        public void Stop()
        {
            foreach (var server in _tcpIpServers)
            {
                try
                {
                    server.Stop();
                }
                catch (System.Exception e)
                {
                    // Same per-server handling as Start, so one failing Stop does not skip the
                    // rest.
                    _log.Error(e, "Error stopping TcpIpServer");
                }
            }
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Holds one or two servers in creation order, and both Start and Stop use that order.
        /// </summary>
        private readonly List<TcpIpServer> _tcpIpServers;
    }
}
