/*
 * Upgrades AuthorizationSettings JSON to version 6 by setting a top-level SwapRfidBytes to false.
 * The JObject indexer adds the property at the end or overwrites an existing value, so running it
 * again gives the same result.
 */
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class AuthorizationSettingsConverterV6 : IConversionTask
    {
        public string SettingsType { get { return "AuthorizationSettings"; } }

        public int OutputVersion => 6;

        /// <summary>
        /// Adding SwapRfidBytes field.
        /// </summary>
        public string Convert(string oldSettings)
        {
            var obj = JObject.Parse(oldSettings);
            obj["SwapRfidBytes"] = false;
            return JsonHelper.Serialize(obj);
        }
    }
}
