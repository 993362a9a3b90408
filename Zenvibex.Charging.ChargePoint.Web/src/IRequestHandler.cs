/*
 * Contract for request handlers: the path prefix each one serves, and the method that turns a
 * matched request into a response.
 */
using Zenvibex.Charging.ChargePoint.Common.Http;

namespace Zenvibex.Charging.ChargePoint.Web
{
  internal interface IRequestHandler
  {
    string UrlPattern { get; }
    HttpResponse Handle(HttpRequest request);
  }
}
