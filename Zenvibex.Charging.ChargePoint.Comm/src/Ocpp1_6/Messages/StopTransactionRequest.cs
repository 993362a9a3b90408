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
    [XmlRoot(ElementName="stopTransactionRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StopTransactionRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int transactionId;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string idTag;

        public System.DateTime timestamp;

        public int meterStop;

        public Reason reason;

        [XmlElement("transactionData")]
        public MeterValue[] transactionData;

        public StopTransactionRequest() { }

        public StopTransactionRequest(
            string chargeBoxIdentity,
            int transactionId,
            string idTag, 
            System.DateTime timestamp,
            int meterStop,
            Reason reason,
            MeterValue[] transactionData)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.transactionId = transactionId;
            this.idTag = idTag;
            this.timestamp = timestamp;
            this.meterStop = meterStop;
            this.reason = reason;
            this.transactionData = transactionData;
        }
    }
}
