/*
 * Carries only a message; SettingsRequestHandler throws it for mismatched uploaded settings.
 */
using System;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    public class WebApiException : Exception
    {
        public WebApiException(string message) : base(message)
        {
        }
    }
}
