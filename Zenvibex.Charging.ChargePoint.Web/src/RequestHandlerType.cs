/*
 * The two kinds of request handler that a configuration can name.
 */
namespace Zenvibex.Charging.ChargePoint.Web
{
  public enum RequestHandlerType
  {
    WebService,
    WebApi
  }
}
