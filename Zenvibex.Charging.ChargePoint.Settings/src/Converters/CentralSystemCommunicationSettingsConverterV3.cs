/*
 * Upgrades the central system communication settings JSON to output version 3 by filling gaps
 * inside the Client object. Convert parses the text, hands the Client token to
 * UpgradeClientSettings, and serializes the whole root again. The upgrade adds a WebSocket message
 * timeout and makes sure a CommunicationChecker object exists with an Ethernet reset interval.
 * Failures inside the upgrade are logged and swallowed, so the caller still gets serialized
 * output. Malformed input JSON, by contrast, throws from the parse before that guard.
 */
using System;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Settings.Converters
{
    internal class CentralSystemCommunicationSettingsConverterV3 : IConversionTask
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        public string SettingsType => "CentralSystemCommunicationSettings";
        public int OutputVersion => 3;

        public string Convert(string oldSettings)
        {
            JObject root = JObject.Parse(oldSettings);
            JToken client = root["Client"];

            // A missing Client makes client null, and that case ends in the catch below rather
            // than in Convert.
            UpgradeClientSettings(client);

            return JsonHelper.Serialize(root);
        }

        private void UpgradeClientSettings(JToken client)
        {
            try
            {
                JsonHelper.SafelyAddProperty(client, _log, "WebSocketMessageTimeOut", "00:00:10");

                JToken commChecker = client["CommunicationChecker"];
                if (commChecker == null)
                {
                    AddCommChecker(client);
                    // Reads the token again because the local variable still holds null after the
                    // new object is attached.
                    commChecker = client["CommunicationChecker"];
                }

                // For a freshly created checker the property already exists from the template.
                // Only older checkers lack it.
                JsonHelper.SafelyAddProperty(commChecker, _log, "NoCommunicationEthernetResetInterval", "00:15:00");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "");
            }
        }

        private void AddCommChecker(JToken client)
        {
            const string JSON =
@"{
      ""NoCommunicationEthernetResetInterval"": ""00:15:00"", ""NoCommunicationResetInterval"": ""08:00:00"",
      ""AfterChargingWaitInterval"": ""01:00:00""
    }";

            JObject commChecker = JObject.Parse(JSON);
            // Appends after the current last property, so the checker ends up last. An empty
            // Client has no Last, so the call throws and is logged.
            client.Last.AddAfterSelf(new JProperty("CommunicationChecker", commChecker));
        }
    }
}
