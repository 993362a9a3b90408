/*
 * Upgrades AuthorizationSettings JSON to version 7 by adding a SupportContact property holding an
 * empty string. It does this through JsonHelper.SafelyAddProperty, which receives this class's
 * logger, and then serializes the changed object back to text.
 */
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class AuthorizationSettingsConverterV7 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType { get { return "AuthorizationSettings"; } }

        public int OutputVersion => 7;

        /// <summary>
        /// Adding SupportContact field.
        /// </summary>
        public string Convert(string oldSettings)
        {
            var obj = JObject.Parse(oldSettings);

            JsonHelper.SafelyAddProperty(obj, _log, "SupportContact", "");

            return JsonHelper.Serialize(obj);
        }
    }
}
