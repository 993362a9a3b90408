/*
 * Builds a vendor DataTransfer request announcing charge completion on a connector. The payload is
 * encoded as XML fragments when the primary central-system protocol is OCPP1_6S and as JSON
 * otherwise. The setting is read on every call, so the encoding follows the current configuration.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.Vendor
{
    /// <summary>
    ///     Ixsatec Charge complete notification (DataTransfer.req)
    /// </summary>
    public struct IxsatecComplete
    {
        public static DataTransferRequest GenerateRequest(int connectorId, DateTime timestamp)
        {
            var isSoap = ChargePointSettingsProvider.Settings.CentralSystem.GetPrimaryCenterProtocol() == 
                                          CentralSystemCommProtocolType.OCPP1_6S;
            var payload = new Payload(connectorId, timestamp);

            return new DataTransferRequest
            {
                VendorId = "IXSATEC",
                MessageId = "ChargeComplete",
                Data = isSoap ? payload.ToXml() : payload.ToJson()
            };
        }

        [Serializable]
        private class Payload
        {
            public Payload(int connectorId, DateTime timestamp)
            {
                this.connectorId = connectorId;
                // Timestamp with milliseconds and zone; the K specifier appends Z for UTC values,
                // an offset such as +02:00 for local ones, and nothing for an unspecified kind.
                this.timestamp = timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffK");
            }

            public string ToJson()
            {
                // Serializes the public fields under their own lower-case names, giving keys
                // connectorId and timestamp.
                return JsonConvert.SerializeObject(this);
            }

            public string ToXml()
            {
                // Produces two sibling elements with no enclosing root element.
                return $"<connectorId>{connectorId}</connectorId>" 
                       + $"<timestamp>{this.timestamp}</timestamp>";
            }
            
            #pragma warning disable
            
            public int connectorId;
            public string timestamp;
            
            #pragma warning restore
        }
    }
}
