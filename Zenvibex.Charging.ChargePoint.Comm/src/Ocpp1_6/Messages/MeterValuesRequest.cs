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
    [XmlRoot(ElementName="meterValuesRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class MeterValuesRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        private int transactionIdField;

        private bool transactionIdFieldSpecified;

        [JsonIgnore]
        public int transactionId
        {
            get { return transactionIdField; }
            set { transactionIdField = value; }
        }

        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool transactionIdSpecified
        {
            get { return transactionIdFieldSpecified; }
            set { transactionIdFieldSpecified = value; }
        }
        
        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("transactionId")]
        public int? transactionIdJson
        {
            get => transactionIdSpecified ? (int?)transactionId : null;
            set
            {
                transactionIdSpecified = value.HasValue;
                if (value.HasValue) transactionId = value.Value;
            }
        }
        
        [XmlElement("meterValue")]
        public MeterValue[] meterValue;

        public MeterValuesRequest() { }

        public MeterValuesRequest(
            string chargeBoxIdentity,
            int connectorId,
            int? transactionId, 
            MeterValue[] meterValue)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.transactionIdField = transactionId.GetValueOrDefault();
            this.transactionIdSpecified = transactionId.HasValue;
            this.meterValue = meterValue;
        }
    }
}
