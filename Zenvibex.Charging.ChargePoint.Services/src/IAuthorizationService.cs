using Zenvibex.Charging.ChargePoint.Common.InternalEvents;

namespace Zenvibex.Charging.ChargePoint.Services
{
    /// <summary>
    /// Provides service for the authorization process or charging session requests.
    /// </summary>
    public interface IAuthorizationService
    {
        /// <summary>
        /// Authorizes the specified session authorization request (idTag).
        /// </summary>
        /// <param name="auth">The session authorization request.</param>
        /// <returns>True if authorization allowed, otherwise - false.</returns>
        bool Authorize(AuthorizationEventData auth);
    }
}
