/*
 * Parses the vendor TxEnergyLimit DataTransfer payload into a connector, backend transaction ID
 * and energy limit. The format is chosen from the primary central-system protocol setting: XML
 * fragments for OCPP1_6S, JSON otherwise. Any parse failure yields Option.None instead of an
 * exception.
 */
using System;
using System.Text.RegularExpressions;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.Vendor
{
    /// <summary>
    /// Ixsatec EnergyLimit notification (DataTransfer.ind)
    /// </summary>
    public struct IxsatecEnergyLimit
    {
        /// <summary>
        /// Message ID under which this payload arrives; Parse itself does not check it.
        /// </summary>
        public const string MessageId = "TxEnergyLimit";

        public int ConnectorId;
        public int BackendTransactionId;
        /// <summary>
        /// Energy limit in Watt-hours.
        /// </summary>
        public int EnergyLimitWh;

        public static Option<IxsatecEnergyLimit> Parse(string data)
        {
            var isSoap = ChargePointSettingsProvider.Settings.CentralSystem.GetPrimaryCenterProtocol() == 
                         CentralSystemCommProtocolType.OCPP1_6S;
            var payload = isSoap 
                ? Payload.ParseXml(data) 
                : Payload.ParseJson(data);

            // Null covers both unmatched input and an exception raised while parsing.
            if (payload == null)
                return Option.None;

            return Option.Some(new IxsatecEnergyLimit
            {
                BackendTransactionId = payload.idTransaction,
                ConnectorId = payload.connectorId,
                EnergyLimitWh = payload.energyLimit
            });
        }

        [Serializable]
        private class Payload
        {
            /// <summary>
            /// SOAP sample data:
            /// <idTransaction>9999</idTransaction>
            /// <connectorId>2</connectorId>
            /// <energyLimit>3000</energyLimit>
            /// </summary>
            static readonly Regex XmlPattern = new Regex(
                @"<idTransaction>(\d+)</idTransaction>\W*"
                + @"<connectorId>(\d+)</connectorId>\W*"
                + @"<energyLimit>(\d+)</energyLimit>",
                RegexOptions.Compiled);

            public static Payload ParseJson(string data)
            {
                try
                {
                    // Keys map to fields by name; a missing key leaves its field at zero, and the
                    // JSON literal null deserializes to null, which Parse turns into None.
                    return JsonConvert.DeserializeObject<Payload>(data);
                }
                catch
                {
                    return null;
                }
            }

            public static Payload ParseXml(string data)
            {
                try
                {
                    // Null data makes Match throw ArgumentNullException, which the catch below
                    // turns into null.
                    var match = XmlPattern.Match(data);
                    var payload = new Payload();

                    // Groups.Count is 4 for this pattern even when nothing matches, so a failed
                    // match is actually rejected by TryParse on the empty group values. TryParse
                    // also rejects numbers beyond int range, for example an energyLimit of
                    // 3000000000.
                    if (match.Groups.Count == 4 
                        && int.TryParse(match.Groups[1].Value, out payload.idTransaction)
                        && int.TryParse(match.Groups[2].Value, out payload.connectorId)
                        && int.TryParse(match.Groups[3].Value, out payload.energyLimit))
                    {
                        return payload;
                    }
                
                    return null;
                }
                catch
                {
                    return null;
                }
            }
            
            #pragma warning disable
            
            public int idTransaction;
            public int connectorId;
            /// <summary>
            /// Energy limit in Watt-hours.
            /// </summary>
            public int energyLimit;
            
            #pragma warning restore
        }
    }
}
