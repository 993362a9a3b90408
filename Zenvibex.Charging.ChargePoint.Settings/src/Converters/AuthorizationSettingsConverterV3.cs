/*
 * Upgrades AuthorizationSettings JSON to version 3 by appending AppDownloadUrl and AppStartCode to
 * the Login object. Convert parses the text and returns it untouched if AppDownloadUrl already
 * exists. Otherwise it picks one of the old per-platform URLs through GetAppUrl and GetValue,
 * appends both properties and serializes the object again.
 */
using System;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class AuthorizationSettingsConverterV3 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType { get { return "AuthorizationSettings"; } }

        public int OutputVersion => 3;

        /// <summary>
        /// Adding AppDownloadUrl and AppStartCode fields to Login section.
        /// </summary>
        public string Convert(string oldSettings)
        {
            var obj = JObject.Parse(oldSettings);
            var loginSettings = obj["Login"];

            // Returning the input string as it is makes a repeated run a no-op and keeps the
            // original formatting.
            if (loginSettings["AppDownloadUrl"] != null)
            {
                _log.Info("AppDownloadUrl already exists. Skipping conversion");
                return oldSettings;
            }

            var url = GetAppUrl(loginSettings);

            AddAppUrlAndStartCode(loginSettings, url);

            return JsonHelper.Serialize(obj);
        }

        /// <summary>
        /// Last is the Login object's final property. After the first insert that is
        /// AppDownloadUrl, so AppStartCode lands right after it and the object ends with
        /// AppDownloadUrl, AppStartCode.
        /// </summary>
        private void AddAppUrlAndStartCode(JToken loginSettings, string appUrl)
        {
            loginSettings.Last.AddAfterSelf(new JProperty("AppDownloadUrl", appUrl));
            loginSettings.Last.AddAfterSelf(new JProperty("AppStartCode", ""));
        }

        /// <summary>
        /// Later non-empty values overwrite earlier ones, so WindowsPhoneAppUrl wins over
        /// IOSAppUrl, which wins over AndroidAppUrl. For example, Android "a", iOS "" and no
        /// Windows key give "a". If none is set the result is null, and AppDownloadUrl is then
        /// written as JSON null.
        /// </summary>
        private string GetAppUrl(JToken loginSettings)
        {
            string appUrl = null;

            try
            {
                var url = GetValue(loginSettings, "AndroidAppUrl");
                if (!string.IsNullOrEmpty(url))
                {
                    appUrl = url;
                }

                url = GetValue(loginSettings, "IOSAppUrl");
                if (!string.IsNullOrEmpty(url))
                {
                    appUrl = url;
                }

                url = GetValue(loginSettings, "WindowsPhoneAppUrl");
                if (!string.IsNullOrEmpty(url))
                {
                    appUrl = url;
                }

            }
            catch (Exception e)
            {
                _log.Error(e, "Could not read App url");
            }

            return appUrl;

        }

        /// <summary>
        /// A missing key, or a value that cannot be read as a string, makes the read throw. The
        /// error is logged and null is returned, which GetAppUrl treats like an empty URL.
        /// </summary>
        private string GetValue(JToken loginSettings, string settingName)
        {
            try
            {
                return loginSettings[settingName].Value<string>();
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not read " + settingName);
            }
            return null;
        }

    }
}
