/*
 * Serves local HTTP requests by routing each one to a request handler chosen by path prefix. The
 * constructor builds one handler per configuration, registers a listener prefix for each, starts
 * the listener and tries to apply nginx settings. Start runs an accept loop on a long-running
 * task. Each accepted request is handled on its own task so the loop can take the next one at
 * once. Stop closes the listener, which ends the loop, and then waits for it.
 */
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Comm.ChargePoint;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.Platform;
using Zenvibex.Charging.ChargePoint.WebApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Web
{
  public class TcpIpServer
  {
    #region Private fields

    private static readonly ILogger _log = LoggerFactory.CreateLogger();

    private const string Prefix = "http://localhost:37935";

    private readonly IDiagnosticEventQueue _diagnosticEventQueue;
    private readonly HttpListener _listener = new HttpListener();

    /// <summary>
    /// The order of this list is the order in which handlers are tried against a request path.
    /// </summary>
    private readonly List<IRequestHandler> _requestHandlers = new List<IRequestHandler>();

    private Task _listenerTask;

    #endregion

    #region Constructors

    public TcpIpServer(IDiagnosticEventQueue diagnosticEventQueue, IEnumerable<IRequestHandlerConfiguration> handlerConfigurations, IPrivilegeHelper privilegeHelper)
    {
      this._diagnosticEventQueue = diagnosticEventQueue;

      foreach (var handlerConfiguration in handlerConfigurations)
      {
        var requestHandler = RequestHandlerFactory.Create(handlerConfiguration);
        _requestHandlers.Add(requestHandler);
        _listener.Prefixes.Add(Prefix + requestHandler.UrlPattern);
      }

      this._listener.Start();

      var cpSettings = ChargePointSettingsProvider.Settings;
      try
      {
        // A failure here is only logged, so the constructor still finishes with the listener
        // started.
        NginxConf.ApplySettings(cpSettings.Web, cpSettings.CentralSystem.ChargerServer, privilegeHelper);
      }
      catch (Exception ex)
      {
        _log.Error(ex, "Cannot update nginx configuration");
      }
    }

    #endregion

    #region Public methods

    public void Start()
    {
      try
      {
        _listener.Start();
        // StartNew with an async method gives a task of a task. Unwrap yields the loop's own task,
        // so Stop's Wait lasts until the loop exits, not just until it first awaits.
        _listenerTask = Task.Factory.StartNew(StartToListen, TaskCreationOptions.LongRunning).Unwrap();
      }
      catch (Exception e)
      {
        _log.Error(e);
        _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.GeneralNotice, "TcpIpServer didn't start");
      }
    }

    /// <summary>
    /// Close makes the pending GetContextAsync fail, which ends the loop, and Wait waits for that
    /// end. If Start failed before the task was created, _listenerTask is null here.
    /// </summary>
    public void Stop()
    {
      _listener.Close();
      _listenerTask.Wait();
    }

    #endregion

    #region Private methods

    private async Task StartToListen()
    {
      // The prefixes are joined once so that the start, stop and per-request warning messages all
      // name the same endpoints.
      var prefixes = string.Join(", ", _listener.Prefixes);

      _log.Info("Starting HTTP listener for {0}", prefixes);
      while (_listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = await _listener.GetContextAsync();
        }
        catch (Exception) when (!_listener.IsListening)
        {
          break;
        }
        // This task is not awaited, so requests run concurrently. Its exceptions are caught inside
        // and never reach the loop.
        Task.Run(async () =>
        {
          try
          {
            await using (var output = context.Response.OutputStream)
            {
              _log.Debug("Processing request {0} from {1}", context.Request.Url, context.Request.RemoteEndPoint?.Address);
              var req = HttpRequest.CreateFrom(context.Request);
              // Handlers are tried in registration order and the first whose pattern prefixes the
              // path wins. If none matches, First throws, a warning is logged, and the response
              // is closed with the 500 set here.
              context.Response.StatusCode = 500;
              var resp = _requestHandlers
                .First(rh => req.Path.StartsWith(rh.UrlPattern))
                .Handle(req);
              // This is set after the handler has produced its response, just before the response
              // is written.
              context.Response.ProtocolVersion = new Version(1, 1);
              await resp.WriteTo(context.Response);
            }
          }
          catch (Exception e)
          {
            _log.Warn(e, "Error handling request when listening for {0}", prefixes);
          }
        });
      }

      _log.Info("Stopping HTTP listener for {0}", prefixes);
    }

    #endregion
  }
}
