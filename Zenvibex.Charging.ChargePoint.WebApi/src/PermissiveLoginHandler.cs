/*
 * Answers every login post with an empty 200 OK response and never reads the request, query or
 * session manager.
 */
using Zenvibex.Charging.ChargePoint.Common.Http;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    class PermissiveLoginHandler : RequestHandler, Handlers.ILoginHandler
    {
        public HttpResponse PostLogin(HttpRequest request, Query query, WebSessionManager sessionManager)
            => BuildGetResponse();
    }
}
