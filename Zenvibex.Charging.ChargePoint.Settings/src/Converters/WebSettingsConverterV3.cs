/*
 * Produces web settings version 3 by ensuring AllowAnonymousAccess exists with false.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    internal class WebSettingsConverterV3 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType => "WebSettings";
        public int OutputVersion => 3;

        public string Convert(string oldSettings)
        {

            // Unparseable JSON throws to the caller, because only the property addition is
            // guarded. Errors there are logged and the root is still returned.
            JObject root = JObject.Parse(oldSettings);

            try
            {
                JsonHelper.SafelyAddProperty(root, _log, "AllowAnonymousAccess", false);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }

            return JsonHelper.Serialize(root);
        }
    }
}
