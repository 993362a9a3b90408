/*
 * Bridges app processes and the GUI over the comm server. Handlers registered in the constructor
 * push app messages into the UI message queue and remember, per AppId, the wire the app last used,
 * which Notify and CallAsync then use to reach that app. Charger data from notifications and state
 * changes is cached, and GetChargerData blocks until the first copy arrives. Nothing is received
 * until Start begins serving.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter
{
    internal class CommHandler
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly Server _server;
        private readonly BlockingCollection<UiMessage> _uiMessages;
        /// <summary>
        /// Filled only by state-change and close-level messages; an app that has sent neither
        /// cannot be notified or called.
        /// </summary>
        private readonly ConcurrentDictionary<AppId, Wire> _appIdToAddresses = new();
        private volatile ChargerData _chargerData;
        /// <summary>
        /// Manual reset: once set it stays set, so only calls made before the first charger data
        /// can block.
        /// </summary>
        private readonly ManualResetEvent _chargerDataReceived = new(false);
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public CommHandler(Server server, BlockingCollection<UiMessage> uiMessages)
        {
            _server = server;
            _uiMessages = uiMessages;
            // Goodbye messages are queued without recording the wire.
            _server.Register<AppGoodbye, Acknowledgement>((_, appGoodbye) => EnqueueMessage(appGoodbye));
            _server.Register<ChargerDataNotification, object>(OnChargerData);
            _server.Register<AppStateChange, Acknowledgement>(OnAppStateChanged);
            _server.Register<CloseLevel, Acknowledgement>(OnCloseLevel);
        }

        public void Start()
        {
            _server.Serve();
        }

        public void Stop()
        {
            _server.Close();
        }

        public ChargerData GetChargerData()
        {
            var chargerData = _chargerData;
            if (chargerData != null)
            {
                return chargerData;
            }

            // Waits with no timeout until the first charger data or state change arrives.
            _chargerDataReceived.WaitOne();
            return _chargerData;
        }

        private object OnChargerData(Wire wire, ChargerDataNotification chargerData)
        {
            _chargerData = new ChargerData
            {
                CentralSystem     = chargerData.CentralSystem,
                PowerManagement   = chargerData.PowerManagement,
                FaultFlags        = chargerData.FaultFlags,
                Pfc               = chargerData.Pfc,
                Evses             = chargerData.Evses
            };
            _chargerDataReceived.Set();

            return null;
        }

        private Acknowledgement OnAppStateChanged(Wire wire, AppStateChange appState)
        {
            Console.WriteLine($"*** state received: {appState.StateName} layer: {appState.Level}");
            _log.Verbose("{1} @ {0}", appState.Level, appState.StateName);
            _appIdToAddresses[appState.AppId] = wire;
            // Each state change also replaces the cached charger data with the state it carries.
            _chargerData = appState.State;
            _chargerDataReceived.Set();
            return EnqueueMessage(appState);
        }

        private Acknowledgement OnCloseLevel(Wire wire, CloseLevel closeMsg)
        {
            Console.WriteLine("CLOSE @ {0}", closeMsg.LevelToClose);
            _log.Verbose($"CLOSE @ {closeMsg.LevelToClose}");
            _appIdToAddresses[closeMsg.AppId] = wire;
            return EnqueueMessage(closeMsg);
        }

        private Acknowledgement EnqueueMessage(UiMessage message)
        {
            // Once the queue is marked complete, messages are refused with a negative
            // acknowledgement instead of being added.
            if (!_uiMessages.IsAddingCompleted)
            {
                _uiMessages.Add(message);
                return new Acknowledgement(true);
            }

            return new Acknowledgement(false);
        }

        public void Notify<T>(AppId appId, T message)
        {
            // Unknown apps are skipped silently; for known ones the call blocks until the
            // notification is sent, with the message's type name as its name.
            if (_appIdToAddresses.TryGetValue(appId, out var wire))
            {
                var msg = message.ToString();
                Console.WriteLine($"Notify {appId}: {msg}");
                _log.Verbose($"Notify {appId}: {msg}");
                wire.Notify(message.GetType().Name, message).Wait();
            }
        }

        public async Task<TResponse> CallAsync<TResponse>(AppId appId, object request) where TResponse : class
        {
            if (!_appIdToAddresses.TryGetValue(appId, out var wire))
            {
                // Unlike Notify, calling an unknown app throws, and calls to a known app use the
                // 10-second timeout.
                throw new CommFaultException(CommFaultCode.ClientDisconnected, $"Application {appId} is disconnected.");
            }

            return await wire.Call<TResponse>(request, Timeout);
        }
    }
}
