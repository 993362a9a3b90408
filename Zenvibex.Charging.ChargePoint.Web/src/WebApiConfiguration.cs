/*
 * Configuration that selects the web API handler and supplies the dispatcher it forwards requests
 * to.
 */
using Zenvibex.Charging.ChargePoint.WebApi;

namespace Zenvibex.Charging.ChargePoint.Web
{
  public class WebApiConfiguration : IRequestHandlerConfiguration
  {
    public DispatcherBase WebApiDispatcher { get; }

    public RequestHandlerType HandlerType => RequestHandlerType.WebApi;

    public WebApiConfiguration(DispatcherBase webApiDispatcher)
    {
      WebApiDispatcher = webApiDispatcher;
    }
  }
}
