/*
 * Upgrades CentralSystemCommunicationSettings JSON to version 2 in two steps on one parsed object.
 * First, the top-level Protocol value is copied into each entry of Client.Servers and removed from
 * the top. Then ExternalIp and ExternalPort are appended to ChargerServer. Each step catches and
 * logs its own failure, so one failing does not stop the other, and Convert still returns the
 * serialized object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using System;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    class CentralSystemCommunicationSettingsConverterV2 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType { get { return "CentralSystemCommunicationSettings"; } }

        public int OutputVersion => 2;

        /// <summary>
        /// Moving Central System Communication Protocol from top level to inside Servers array.
        /// Adding empty ExternalIp and '0' ExternalPort.
        /// </summary>
        public string Convert(string oldSettings)
        {
            var obj = JObject.Parse(oldSettings);
            MoveProtocolToServers(obj);
            AddExternalPortAndIp(obj);

            return JsonHelper.Serialize(obj);
        }

        private void AddExternalPortAndIp(JObject jsonSettings)
        {
            try
            {
                var chargerServerSettings = jsonSettings["ChargerServer"];
                // The two properties are appended after the last existing one in this order:
                // ExternalIp as an empty string, then ExternalPort as the integer 0.
                chargerServerSettings.Last.AddAfterSelf(new JProperty("ExternalIp", ""));
                chargerServerSettings.Last.AddAfterSelf(new JProperty("ExternalPort", 0));
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not add ExternalIp and ExternalPort");
            }
        }

        private void MoveProtocolToServers(JObject jsonSettings)
        {
            try
            {
                // Value<string> throws when Protocol is absent, and that happens before Remove, so
                // in that case the object is left unchanged.
                string protocol = jsonSettings["Protocol"].Value<string>();
                jsonSettings.Remove("Protocol");

                foreach (JToken server in jsonSettings["Client"]["Servers"])
                {
                    // First is the server's first property, so Protocol becomes the leading
                    // property of every server object.
                    server.First.AddBeforeSelf(new JProperty("Protocol", protocol));
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not move Central System Communication Protocol to Servers array");
            }
        }
    }
}
