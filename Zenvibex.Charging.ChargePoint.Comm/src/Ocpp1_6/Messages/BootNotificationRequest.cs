namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using Newtonsoft.Json;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="bootNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class BootNotificationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public string chargePointVendor;

        public string chargePointModel;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string chargePointSerialNumber;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string chargeBoxSerialNumber;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string firmwareVersion;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string iccid;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string imsi;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterType;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterSerialNumber;

        public BootNotificationRequest() { }

        public BootNotificationRequest(
            string chargeBoxIdentity,
            string chargePointVendor,
            string chargePointModel,
            string chargePointSerialNumber,
            string chargeBoxSerialNumber,
            string firmwareVersion,
            string iccid,
            string imsi,
            string meterType,
            string meterSerialNumber)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.chargePointVendor = chargePointVendor;
            this.chargePointModel = chargePointModel;
            this.chargePointSerialNumber = chargePointSerialNumber;
            this.chargeBoxSerialNumber = chargeBoxSerialNumber;
            this.firmwareVersion = firmwareVersion;
            this.iccid = iccid;
            this.imsi = imsi;
            this.meterType = meterType;
            this.meterSerialNumber = meterSerialNumber;
        }
    }
}
