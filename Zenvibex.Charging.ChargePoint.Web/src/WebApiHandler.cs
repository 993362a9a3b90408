/*
 * Handles requests under "/api/". It builds a query from the rest of the path, adds form-encoded
 * body parameters, and takes an "auth" parameter as the session id. It then passes the request to
 * the dispatcher and turns any exception into a 500 response.
 */
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.WebApi;
using Zenvibex.Charging.Common.Logging;
using System;

namespace Zenvibex.Charging.ChargePoint.Web
{
  internal class WebApiHandler: IRequestHandler
  {
    #region IRequestHandler implementation

    public string UrlPattern => "/api/";

    #endregion

    public WebApiHandler(DispatcherBase dispatcher)
    {
      _dispatcher = dispatcher;
    }

    #region implementation

    public HttpResponse Handle(HttpRequest request)
    {
      try
      {
        // Only the path after the prefix becomes the query, so "/api/status" yields "status".
        var query = new Query(request.Path.Substring(UrlPattern.Length));
        if (request.Mime == "application/x-www-form-urlencoded")
        {
          string body = request.ReadContentAsString();
          query.FillParamsFromContent(body);
        }

        var auth = query["auth"];
        if (auth.HasValue)
        {
          // The session id is set before dispatch, so the dispatcher sees it on the request.
          request.SessionId = auth.Value;
        }

        return _dispatcher.Handle(request, query);
      }
      catch (WebApiException wax)
      {
        _log.Error(wax, "Web API fault");
        return RequestHandler.BuildErrorResponse(500, "{0}", wax.Message);
      }
      catch (Exception e)
      {
        _log.Error(e, "Web API error");
        return RequestHandler.BuildErrorResponse(500, "");
      }
    }

    #endregion

    #region Private fields

    private static readonly ILogger _log = LoggerFactory.CreateLogger();
    private readonly DispatcherBase _dispatcher;

    #endregion
  }
}
