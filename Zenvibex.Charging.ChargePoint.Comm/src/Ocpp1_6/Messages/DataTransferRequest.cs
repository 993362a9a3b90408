namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="dataTransferRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class DataTransferRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public string vendorId;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string messageId;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string data;

        public DataTransferRequest() { }

        public DataTransferRequest(string chargeBoxIdentity, string vendorId, string messageId, string data)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.vendorId = vendorId;
            this.messageId = messageId;
            this.data = data;
        }
    }
}
