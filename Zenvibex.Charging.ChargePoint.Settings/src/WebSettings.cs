/*
 * Web server settings: SSL and anonymous access default to off, and the port defaults to 80.
 */
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
    public class WebSettings
    {
        [RestartRequired]
        public bool UseSsl { get; set; }

        [RestartRequired]
        public bool AllowAnonymousAccess { get; set; }

        [RestartRequired]
        public int Port { get; set; } = 80;
    }
}
