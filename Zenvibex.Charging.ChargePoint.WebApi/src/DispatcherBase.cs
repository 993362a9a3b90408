using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.WebApi.Handlers;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    /// <summary>
    /// One route: the action (the path after "/api/" up to '/' or '?') and the HTTP method.
    /// </summary>
    public readonly record struct Route(string Action, HttpMethod Method);

    /// <summary>
    /// The handler of a route and the least operator role allowed to call it.
    /// </summary>
    public class RouteConfig
    {
        public Func<HttpRequest, Query, HttpResponse> Handler { get; }
        public OperatorRole Role { get; }

        public RouteConfig(Func<HttpRequest, Query, HttpResponse> handler, OperatorRole role)
        {
            Handler = handler;
            Role = role;
        }
    }

    /// <summary>
    /// Sends "login" to the login handler and every other action to its route, after checking the
    /// session given as "auth" against the route's role. Without a session manager every route is
    /// allowed; without a session, only Anonymous routes are, plus ReadOnly ones when anonymous
    /// access is allowed.
    /// </summary>
    public abstract class DispatcherBase
    {
        public const string LoginAction = "login";

        private readonly bool _allowAnonymousAccess;
        private readonly ILoginHandler _loginHandler;
        private readonly WebSessionManager _sessionManager;

        protected Dictionary<Route, RouteConfig> Routes { get; set; } = new Dictionary<Route, RouteConfig>();

        private protected DispatcherBase(bool allowAnonymousAccess, ILoginHandler loginHandler, WebSessionManager sessionManager)
        {
            _allowAnonymousAccess = allowAnonymousAccess;
            _loginHandler = loginHandler;
            _sessionManager = sessionManager;
        }

        public HttpResponse Handle(HttpRequest request, Query query)
        {
            if (query.Action == LoginAction && request.Method == HttpMethod.Post)
            {
                return _loginHandler.PostLogin(request, query, _sessionManager);
            }

            if (!Routes.TryGetValue(new Route(query.Action, request.Method), out var routeConfig))
            {
                return RequestHandler.BuildResponse(HttpStatus.NotFound);
            }

            if (!IsAllowed(request.SessionId, routeConfig.Role))
            {
                return RequestHandler.BuildResponse(HttpStatus.Unauthorized);
            }

            return routeConfig.Handler(request, query);
        }

        private bool IsAllowed(string sessionId, OperatorRole requiredRole)
        {
            if (_sessionManager == null || requiredRole == OperatorRole.Anonymous)
            {
                return true;
            }

            var session = sessionId == null ? null : _sessionManager.Authorize(sessionId);
            var callerRole = session?.OperatorRole ?? (_allowAnonymousAccess ? OperatorRole.ReadOnly : OperatorRole.Anonymous);
            return Rank(callerRole) >= Rank(requiredRole);
        }

        /// <summary>
        /// The roles' order of rights (their stored numbers are not in that order).
        /// </summary>
        private static int Rank(OperatorRole role)
        {
            switch (role)
            {
                case OperatorRole.Administrator:
                    return 5;
                case OperatorRole.Installer:
                    return 4;
                case OperatorRole.Technician:
                case OperatorRole.Operator:
                    return 3;
                case OperatorRole.Service:
                    return 2;
                case OperatorRole.ReadOnly:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
