/*
 * Builds the dispatcher the charge point uses to reach its central systems. Create reads the
 * current settings, turns each configured server into a service adapter, and passes the list and a
 * thread creator to a MessageDispatcher. The protocol picks the adapter: OCPP1_6S gets a SOAP
 * client that is given an InterfaceInfo for the charger's public address, and OCPP1_6J gets a
 * WebSocket client wrapped around a message sender. A static test instance, set by SetForTest and
 * cleared by Reset, is shared by all callers and skips the building entirely.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem.Ocpp1_6;
using Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Comm.CentralSystem
{
    using MessageProcessorAdapter = Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Ocpp16ChargePointServiceAdapter;

    public static class MessageDispatcherFactory
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        /// <summary>
        /// Static, so once set it stays in force for every later Create in the process until Reset
        /// clears it.
        /// </summary>
        private static IMessageDispatcher _testInstance = null;

        /// <summary>
        /// A test instance set through SetForTest takes precedence over building adapters from
        /// settings.
        /// </summary>
        public static IMessageDispatcher Create()
        {
            if (_testInstance != null)
            {
                return _testInstance;
            }

            // Settings are read on each call, so a dispatcher created after a settings change uses
            // the servers configured at that moment.
            var settings = ChargePointSettingsProvider.Settings;
            var threadCreator = ThreadCreatorProvider.GetThreadCreator();
            return new MessageDispatcher(CreateAdapters(settings), threadCreator);
        }

        private static List<ICentralSystemServiceAdapter> CreateAdapters(ChargePointSettings settings)
        {
            var result = new List<ICentralSystemServiceAdapter>();
            // One InterfaceInfo is shared by every SOAP adapter. It is built before the null
            // check, so its constructor runs, and logs an error, even when no servers are
            // configured.
            var interfaceInfo = new InterfaceInfo();
            // Null Servers gives an empty list, and an empty array gives one too through the loop,
            // so the dispatcher then has no adapters.
            if (settings.CentralSystem.Client?.Servers == null)
            {
                return result;
            }

            // Only the first adapter that is created without error is marked primary; if the first
            // server's adapter throws, the next one becomes primary.
            var isPrimary = true;
            foreach (CentralSystemClientCommunicationSettings centralSystemServer in settings.CentralSystem.Client.Servers)
            {
                try
                {
                    result.Add(CreateAdapter(centralSystemServer, isPrimary, settings, interfaceInfo));
                    isPrimary = false;
                }
                catch (System.Exception ex)
                {
                    // A failed server is logged with its URL and protocol and then skipped, and
                    // the remaining servers are still tried.
                    _log.Error(ex, "Could not create CentralSystemServiceAdapter for {0}, protocol {1}", centralSystemServer.Url, centralSystemServer.Protocol);
                }
            }

            // Order follows Servers, minus failures. Example: three servers where the second
            // throws gives the first as primary, followed by the third.
            return result;
        }

        private static ICentralSystemServiceAdapter CreateAdapter(CentralSystemClientCommunicationSettings centralSystemServer, bool isPrimary, ChargePointSettings settings, IInterfaceInfo interfaceInfo)
        {
            CentralSystemCommProtocolType protocolType = centralSystemServer.Protocol;
            switch (protocolType)
            {
                case CentralSystemCommProtocolType.OCPP1_6S:
                    // The SOAP client uses the connection timeout and the shared InterfaceInfo.
                    return new Ocpp16CentralSystemServiceAdapter(
                        new Ocpp16CentralSystemServiceSoapClient(
                            settings.CentralSystem.Client.ConnectionTimeOut,
                            settings.CentralSystem.Identity,
                            centralSystemServer,
                            interfaceInfo,
                            isPrimary));
                case CentralSystemCommProtocolType.OCPP1_6J:
                    return CreateOcpp16WsAdapter(centralSystemServer, isPrimary, settings);
                // Any unsupported protocol throws here, and CreateAdapters catches it.
                default:
                    throw new System.ArgumentOutOfRangeException(centralSystemServer.Protocol.ToString());
            }
        }

        private static ICentralSystemServiceAdapter CreateOcpp16WsAdapter(
            CentralSystemClientCommunicationSettings centralSystemServer,
            bool isPrimary,
            ChargePointSettings settings)
        {
            // Each WebSocket server gets its own sender and a new MessageProcessorAdapter, so no
            // processor instance is shared between servers.
            IOcppMessageSender senderSender = OcppMessageSenderFactory.Create(
                centralSystemServer.Url,
                settings.CentralSystem.Identity,
                new MessageProcessorAdapter());

            // This path uses the WebSocket message timeout instead of the connection timeout, and
            // takes no InterfaceInfo.
            return new Ocpp16CentralSystemServiceAdapter(new Ocpp16CentralSystemServiceWsClient(
                settings.CentralSystem.Client.WebSocketMessageTimeOut,
                isPrimary,
                senderSender));
        }

        public static void SetForTest(IMessageDispatcher testInstance)
        {
            _testInstance = testInstance;
        }

        /// <summary>
        /// Call this after a test; otherwise every later Create in the same process keeps returning
        /// the test instance.
        /// </summary>
        public static void Reset()
        {
            _testInstance = null;
        }
    }
}
