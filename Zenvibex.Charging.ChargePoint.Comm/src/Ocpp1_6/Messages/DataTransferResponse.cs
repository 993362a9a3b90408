namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="dataTransferResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class DataTransferResponse 
    {
        public DataTransferStatus status;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string data;

        public DataTransferResponse() { }

        public DataTransferResponse(DataTransferStatus status, string data)
        {
            this.status = status;
            this.data = data;
        }
    }
}
