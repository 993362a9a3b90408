namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    // CP -> CS messages (namespace urn://Ocpp/Cs/2015/10/) not held in files of their own.

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="authorizeRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class AuthorizeRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public string idTag;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="authorizeResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class AuthorizeResponse
    {
        public IdTagInfo idTagInfo;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="heartbeatRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class HeartbeatRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="heartbeatResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class HeartbeatResponse
    {
        public System.DateTime currentTime;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="diagnosticsStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class DiagnosticsStatusNotificationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public DiagnosticsStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="diagnosticsStatusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class DiagnosticsStatusNotificationResponse
    {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="firmwareStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class FirmwareStatusNotificationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public FirmwareStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="firmwareStatusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class FirmwareStatusNotificationResponse
    {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="meterValuesResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class MeterValuesResponse
    {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="statusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StatusNotificationResponse
    {
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="stopTransactionResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StopTransactionResponse
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IdTagInfo idTagInfo;
    }
}
