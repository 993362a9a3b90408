/*
 * Declares the login endpoint contract: it takes the request, the query and the session manager
 * and returns the HTTP response.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.WebApi.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    interface ILoginHandler
    {
        HttpResponse PostLogin(HttpRequest request, Query query, WebSessionManager sessionManager);
    }
}
