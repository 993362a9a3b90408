/*
 * Wraps a status notification into a vendor Info DataTransfer request, copying the connector,
 * error code, info, status, timestamp and vendor fields into a payload. The payload is XML
 * fragments when the primary central-system protocol is OCPP1_6S and JSON otherwise.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.CentralSystemService.BE;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Newtonsoft.Json;

namespace Zenvibex.Charging.ChargePoint.Comm.Vendor
{
    /// <summary>
    ///     Ixsatec Info notification (DataTransfer.req)
    /// </summary>
    public struct IxsatecInfo
    {
        public static DataTransferRequest GenerateRequest(StatusNotificationRequest request)
        {
            var isSoap = ChargePointSettingsProvider.Settings.CentralSystem.GetPrimaryCenterProtocol() == 
                                          CentralSystemCommProtocolType.OCPP1_6S;
            var payload = new Payload(request);

            return new DataTransferRequest
            {
                VendorId = "IXSATEC",
                MessageId = "Info",
                Data = isSoap ? payload.ToXml() : payload.ToJson()
            };
        }

        [Serializable]
        private class Payload
        {
            public Payload(StatusNotificationRequest request)
            {
                connectorId = request.ConnectorId;
                errorCode = request.ErrorCode;
                info = request.Info;
                status = request.Status.ToOcpp16Status();   // always send Ocpp 1.6 value
                // Same format as the charge-complete payload, so both vendor messages render times
                // identically.
                timestamp = request.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffK");
                vendorId = request.VendorId;
                vendorErrorCode = request.VendorErrorCode;
            }

            public string ToJson()
            {
                // Unless ChargePointErrorCode carries a string enum converter, errorCode is
                // written as a number here, whereas ToXml interpolates the enum's name.
                return JsonConvert.SerializeObject(this);
            }

            public string ToXml()
            {
                // Null string fields produce empty elements such as <info></info>, and the
                // fragment has no enclosing root element.
                return $"<connectorId>{connectorId}</connectorId>" 
                    + $"<errorCode>{errorCode}</errorCode>" 
                    + $"<info>{info}</info>"
                    + $"<status>{status}</status>"
                    + $"<timestamp>{timestamp}</timestamp>"
                    + $"<vendorId>{vendorId}</vendorId>"
                    + $"<vendorErrorCode>{vendorErrorCode}</vendorErrorCode>";
            }
            
            #pragma warning disable
            
            public int connectorId;
            public ChargePointErrorCode errorCode;
            public string info;
            public string status;
            public string timestamp;
            public string vendorId;
            public string vendorErrorCode;
            
            #pragma warning restore
        }
        
    }
}
