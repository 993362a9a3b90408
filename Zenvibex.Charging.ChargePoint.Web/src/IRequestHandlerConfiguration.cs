/*
 * Configuration for one request handler, tagged with the kind of handler.
 */
namespace Zenvibex.Charging.ChargePoint.Web
{
  public interface IRequestHandlerConfiguration
  {
    RequestHandlerType HandlerType { get; }
  }
}
