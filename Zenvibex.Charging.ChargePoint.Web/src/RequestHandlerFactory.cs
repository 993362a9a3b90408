/*
 * Builds the request handler for a configuration by matching its concrete class, not its
 * HandlerType value, and passes on the dependencies that class carries.
 */
using System;
using Zenvibex.Charging.ChargePoint.WebApi;

namespace Zenvibex.Charging.ChargePoint.Web
{
  internal static class RequestHandlerFactory
  {
    public static IRequestHandler Create(IRequestHandlerConfiguration configuration)
    {
      switch (configuration)
      {
        case WebServiceConfiguration webServiceConfiguration:
          return new WebServiceHandler(webServiceConfiguration.ChargePointSettings, webServiceConfiguration.ChargePointServiceCore);
        case WebApiConfiguration webApiConfiguration:
          return new WebApiHandler(webApiConfiguration.WebApiDispatcher);
        default:
          // This is reached for any other configuration class, including one whose HandlerType
          // names a known kind. The exception message is that type's name.
          throw new ArgumentOutOfRangeException(configuration.HandlerType.ToString());
      }
    }
  }
}
