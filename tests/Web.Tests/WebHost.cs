/*
 * Hosts the web API handlers for integration tests. Each WebTestBase instance switches the process
 * into its own temp directory, resets the static settings and service providers, installs fake
 * drivers, and serves HTTP on a free loopback port, routing each request to the first handler
 * whose UrlPattern prefixes the path. EventThread replaces the internal event queue: it records
 * every event and completes known tasks at once with success results. FakeMaster replaces the
 * power management master: it answers tariff, load guard, cluster and master-settings requests
 * from memory and fails everything else. Tests call Api or Login to send requests, and Dispose
 * undoes the process-wide changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService.BE;
using HttpRequest = Zenvibex.Charging.ChargePoint.Common.Http.HttpRequest;
using HttpMethod = System.Net.Http.HttpMethod;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Web;
using Zenvibex.Charging.ChargePoint.WebApi;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Web.Tests
{
    /// <summary>
    /// Tests in the "web" collection run one at a time because the base class changes the
    /// process-wide current directory and static providers.
    /// </summary>
    [CollectionDefinition("web", DisableParallelization = true)]
    public class WebCollection { }

    /// <summary>
    /// Plays the event thread: finishes the tasks the handlers queue and keeps every event.
    /// </summary>
    internal sealed class EventThread : IInternalEventQueueAccess
    {
        /// <summary>
        /// Requests are handled on pool threads, so Enqueue adds under a lock on this list; code
        /// iterating it while requests are in flight needs the same lock.
        /// </summary>
        public readonly List<InternalEvent> Events = new List<InternalEvent>();

        public void Enqueue(InternalEvent item)
        {
            lock (Events) Events.Add(item);
            // Tasks are finished synchronously inside Enqueue, so a handler waiting on a task
            // result gets success straight away; other event types are only recorded.
            switch (item)
            {
                case StopChargingTask t: t.TaskFinished(true); break;
                case ChangeChargingModeTask t: t.TaskFinished(true); break;
                case ChangeAvailabilityTask t: t.TaskFinished(new ChangeAvailabilityTaskResult(AvailabilityStatus.Accepted)); break;
                case UnlockConnectorTask t: t.TaskFinished(UnlockStatus.Unlocked); break;
            }
        }
    }

    /// <summary>
    /// The cluster master: tariffs in memory, fixed load guard and cluster replies, and offline
    /// (IOException) for the rest.
    /// </summary>
    internal sealed class FakeMaster : IPowerManagementService
    {
        /// <summary>
        /// In-memory tariff store, starting empty for each test instance.
        /// </summary>
        private readonly List<FixedEnergyTariff> _tariffs = new List<FixedEnergyTariff>();
        /// <summary>
        /// Every request passed to CallMasterSync is recorded in call order, including ones that
        /// end in the offline exception.
        /// </summary>
        public readonly List<RequestBase> Requests = new List<RequestBase>();

        /// <summary>
        /// Fixed connection flags; the events accept and drop subscribers so they are never raised,
        /// and the remaining members do nothing.
        /// </summary>
        public bool IsPrimaryMasterConnected => true;
        public bool IsSecondaryMasterConnected => false;
        public event EventHandler<SetConnectorMaxOutputEventArgs> SetConnectorMaxOutput { add { } remove { } }
        public event EventHandler<MeasureMaxCurrentEventArgs> MeasureMaxCurrent { add { } remove { } }
        public void ReportStatusToMaster(ConnectorStatusData[] connectorStatuses) { }
        public void ReportStatusToMaster(ConnectorShortStatusData[] connectorShortStatuses) { }
        public void GetDepartureTimePrediction(IdTag idTag) { }
        public void Start() { }
        public void Stop() { }
        public void SwitchActive() { }

        public TResponse CallMasterSync<TResponse>(RequestBase request) where TResponse : ResponseBase, new()
        {
            Requests.Add(request);
            object response;
            switch (request)
            {
                case GetFixedEnergyTariffRequest r:
                    // A null id returns every stored tariff; otherwise only matching ids, giving
                    // an empty list when none match.
                    response = new GetFixedEnergyTariffResponse { Tariffs = _tariffs.Where(t => r.FixedEnergyTariffId == null || t.FixedEnergyTariffId == r.FixedEnergyTariffId).ToList() };
                    break;
                case SaveFixedEnergyTariffRequest r:
                    // Overwrites any id the caller set; with two tariffs stored, the next save
                    // gets id 3.
                    r.Tariff.FixedEnergyTariffId = _tariffs.Count + 1;
                    _tariffs.Add(r.Tariff);
                    response = new SaveFixedEnergyTariffResponse { Tariff = r.Tariff };
                    break;
                case DeleteFixedEnergyTariffRequest r:
                    // Success is true only when at least one tariff with that id was removed.
                    response = new DeleteFixedEnergyTariffResponse { Success = _tariffs.RemoveAll(t => t.FixedEnergyTariffId == r.FixedEnergyTariffId) > 0 };
                    break;
                case GetLoadGuardStatusRequest:
                    response = new GetLoadGuardStatusResponse { IsInstalled = true, IsConnected = true, Timestamp = DateTime.UtcNow };
                    break;
                case GetClusterStatusRequest:
                    response = new GetClusterStatusResponse { Connectors = new List<ConnectorStatus>() };
                    break;
                case GetMasterSettingsRequest:
                    response = new GetMasterSettingsResponse { Settings = new Zenvibex.Charging.Common.PowerManagement.Settings.PowerManagementSettings() };
                    break;
                case SetMasterSettingsRequest:
                    response = new SetMasterSettingsResponse { Result = Zenvibex.Charging.Common.SettingsUpdaterResult.Success };
                    break;
                // Any other request type fails the way an unreachable master would, so handlers
                // take their offline path.
                default:
                    throw new IOException("master offline");
            }
            // The cast throws InvalidCastException if TResponse does not match the response built
            // for the request type.
            return (TResponse)response;
        }
    }

    /// <summary>
    /// Runs one test in a fresh temp current directory holding the shipped factory operators file,
    /// with fake drivers, and serves /api/ (and /OCPP1.6/ where the central system protocol is
    /// SOAP) on a free loopback port through the handlers WebServer (ChargePoint.Logic) configures, the way
    /// TcpIpServer serves them.
    /// </summary>
    public abstract class WebTestBase : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can restore it.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// Each instance gets its own new directory, so tests never share files.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory("web-tests").FullName;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IRequestHandler> _handlers = new List<IRequestHandler>();
        internal readonly EventThread EventThread = new EventThread();
        internal readonly FakeMaster Master = new FakeMaster();
        protected readonly HttpClient Client = new HttpClient();
        protected readonly string BaseUrl;

        protected WebTestBase(bool allowAnonymousAccess = false)
        {
            // Placed at the same relative path the shipped config uses, so settings loading finds
            // it once Dir becomes the current directory.
            var factoryDir = Path.Combine(Dir, "config/zenvibex/Factory");
            Directory.CreateDirectory(factoryDir);
            File.Copy(Path.Combine(RepoRoot(), "config/zenvibex/Factory/Operations_OperatorsSettings_v9.json"), Path.Combine(factoryDir, "Operations_OperatorsSettings_v9.json"));
            Directory.SetCurrentDirectory(Dir);
            // The providers are reset after the directory change, so the settings fetched below
            // belong to this test and not a previous one.
            ChargePointSettingsProvider.Reset();
            PowerManagementSettingsProvider.Reset();
            DatabaseSettingsProvider.Reset();
            ChargePointServiceCoreProvider.Reset();
            InternalEventQueueAccessProvider.Set(EventThread);

            var settings = ChargePointSettingsProvider.Settings;
            settings.Web.AllowAnonymousAccess = allowAnonymousAccess;
            // Server 0 is switched to OCPP1_6S before the handlers below are built from these
            // settings.
            settings.CentralSystem.Client.Servers[0].Protocol = Zenvibex.Charging.ChargePoint.Settings.CentralSystemCommProtocolType.OCPP1_6S;
            DriverProvider.InitialiseFake(settings, false);
            var drivers = DriverProvider.Instance;
            var core = ChargePointServiceCoreProvider.GetCore();
            var dispatcher = new OperationsDispatcher(new WebSessionManager(), Master, core, drivers,
                new Zenvibex.Charging.Common.Fakes.PrivilegeHelper(), settings.Web.AllowAnonymousAccess);
            // Order matters: Serve picks the first handler whose UrlPattern prefixes the request
            // path.
            _handlers.Add(RequestHandlerFactory.Create(new WebServiceConfiguration(settings, core)));
            _handlers.Add(RequestHandlerFactory.Create(new WebApiConfiguration(dispatcher)));

            var port = FreePort();
            BaseUrl = $"http://localhost:{port}";
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Serving runs in the background; the constructor returns once the listener is
            // accepting.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            // Closing the listener makes GetContextAsync throw, and the catch then ends the loop.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request is handled on its own task, not awaited, so concurrent requests
                // overlap.
                _ = Task.Run(async () =>
                {
                    using (context.Response.OutputStream)
                    {
                        // Preset to 500 so the response still closes with 500 if no handler
                        // matches (First throws) or Handle throws; WriteTo sets the real status
                        // otherwise.
                        context.Response.StatusCode = 500;
                        var req = HttpRequest.CreateFrom(context.Request);
                        await _handlers.First(h => req.Path.StartsWith(h.UrlPattern)).Handle(req).WriteTo(context.Response);
                    }
                });
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back and released for the
            // HttpListener to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binary folder until it finds the solution file.
            while (!File.Exists(Path.Combine(dir.FullName, "Zenvibex.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Sends to /api/{path} with the form fields as body; gives the status and the JSON reply
        /// (null when the body is not JSON).
        /// </summary>
        protected (HttpStatusCode Status, JToken Json) Api(HttpMethod method, string path, params (string, string)[] form)
        {
            var message = new HttpRequestMessage(method, BaseUrl + "/api/" + path);
            if (form.Length > 0)
                message.Content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
            // Synchronous send and read, so the test thread blocks until the reply arrives.
            var response = Client.Send(message);
            var text = response.Content.ReadAsStringAsync().Result;
            JToken json = null;
            // An empty or non-JSON body leaves Json null while the status is still returned.
            try { json = text.Length > 0 ? JToken.Parse(text) : null; } catch (Newtonsoft.Json.JsonReaderException) { }
            return (response.StatusCode, json);
        }

        protected string Login(string email = "admin", string password = "admin")
        {
            // Defaults are the admin credentials; the login must return 200, and the token field
            // of the reply is what later requests send.
            var (status, json) = Api(HttpMethod.Post, "login", ("email", email), ("password", password));
            Assert.Equal(HttpStatusCode.OK, status);
            return (string)json["token"];
        }

        public void Dispose()
        {
            // Closing the listener ends the Serve loop.
            _listener.Close();
            Client.Dispose();
            // The old directory is restored before Dir is deleted, because Dir is still the
            // current directory until then.
            Directory.SetCurrentDirectory(_oldDir);
            InternalEventQueueAccessProvider.Reset();
            ChargePointSettingsProvider.Reset();
            PowerManagementSettingsProvider.Reset();
            DatabaseSettingsProvider.Reset();
            ChargePointServiceCoreProvider.Reset();
            // Delete failures are ignored so cleanup never fails a test.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
