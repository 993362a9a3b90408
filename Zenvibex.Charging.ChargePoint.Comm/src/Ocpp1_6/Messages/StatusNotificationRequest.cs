namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="statusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StatusNotificationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        public ChargePointStatus status;

        public ChargePointErrorCode errorCode;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string info;

        public System.DateTime timestamp;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string vendorId;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string vendorErrorCode;

        public StatusNotificationRequest() { }

        public StatusNotificationRequest(
            string chargeBoxIdentity,
            int connectorId,
            ChargePointStatus status,
            ChargePointErrorCode errorCode,
            string info,
            System.DateTime timestamp,
            string vendorId,
            string vendorErrorCode)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.status = status;
            this.errorCode = errorCode;
            this.info = info;
            this.timestamp = timestamp;
            this.vendorId = vendorId;
            this.vendorErrorCode = vendorErrorCode;
        }
    }
}
