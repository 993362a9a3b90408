namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using Newtonsoft.Json;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="startTransactionRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StartTransactionRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        public string idTag;

        public System.DateTime timestamp;

        public int meterStart;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? reservationId;

        public StartTransactionRequest() { }

        public StartTransactionRequest(
            string chargeBoxIdentity,
            int connectorId, 
            string idTag, 
            System.DateTime timestamp, 
            int meterStart, 
            int? reservationId)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.idTag = idTag;
            this.timestamp = timestamp;
            this.meterStart = meterStart;
            this.reservationId = reservationId;
        }
    }
}
