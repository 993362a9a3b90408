/*
 * Serves OCPP 1.6 SOAP calls: the raw body is read as a string and handed to a SOAP handler built
 * for the configured primary protocol, and its reply string becomes a UTF-8 encoded soap+xml
 * response with status OK. Settings and the service core come in through the constructor and are
 * kept for every request.
 */
using Zenvibex.Charging.ChargePoint.Comm.ChargePoint;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Net;
using System.Text;

namespace Zenvibex.Charging.ChargePoint.Web
{
  class WebServiceHandler: IRequestHandler
  {
    #region IRequestHandler implementation

    /// <summary>
    /// The listener appends this to its base address as a prefix and picks the first handler whose
    /// pattern starts the request path.
    /// </summary>
    public string UrlPattern => "/OCPP1.6/";

    #endregion

    public WebServiceHandler(ChargePointSettings settings, IChargePointServiceCore chargePointServiceCore)
    {
      _settings = settings;
      _chargePointServiceCore = chargePointServiceCore;
    }

    #region IRequestHandler implementation

    /// <summary>
    /// Only the SOAP protocol is served. Every failure is rethrown as WebException and reaches the
    /// listener's catch, not a formatted error response.
    /// </summary>
    public HttpResponse Handle(HttpRequest request)
    {
      string result;
      try
      {
        string requestContent = request.ReadContentAsString();

        // Read on every request, so a protocol change in settings applies without restarting.
        CentralSystemCommProtocolType protocol = _settings.CentralSystem.GetPrimaryCenterProtocol();

        if (protocol == CentralSystemCommProtocolType.OCPP1_6S)
        {
          var handler = ChargePointServiceSoapHanderFactory.Create(protocol, _chargePointServiceCore);
          result = handler.GetWebServiceResponse(requestContent);
        }
        else
          throw new ApplicationException("Station is configured to use unsupported protocol: " + protocol.ToString());
      }
      catch (ApplicationException x)
      {
        // The ApplicationException catch must come before the general one, and its message, such
        // as the unsupported protocol name, is passed on.
        _log.Debug(x);
        throw new WebException(x.Message);
      }
      catch (Exception x)
      {
        _log.Debug(x);
        throw new WebException("There was a problem while processing your request.");
      }

      // Reached only when result was set, since every other path throws.
      return new HttpResponse
      {
        Status = HttpStatus.Ok,
        Mime = "application/soap+xml",
        Content = Encoding.UTF8.GetBytes(result)
      };
    }

    #endregion

    #region private fields

    private static readonly ILogger _log = LoggerFactory.CreateLogger();

    private readonly ChargePointSettings _settings;
    private readonly IChargePointServiceCore _chargePointServiceCore;

    #endregion
  }
}
