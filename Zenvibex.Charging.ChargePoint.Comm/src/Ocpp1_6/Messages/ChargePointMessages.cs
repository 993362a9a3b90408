namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    // CS -> CP messages (namespace urn://Ocpp/Cp/2015/10/) not held in MyDataContracts.cs. An optional
    // value is nullable: left out of the JSON when null, and left out of the XML by its ShouldSerialize method.

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="cancelReservationRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class CancelReservationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int reservationId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="cancelReservationResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class CancelReservationResponse
    {
        public CancelReservationStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="changeAvailabilityResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChangeAvailabilityResponse
    {
        public AvailabilityStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="changeConfigurationRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChangeConfigurationRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public string key;

        public string value;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="changeConfigurationResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChangeConfigurationResponse
    {
        public ConfigurationStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="clearCacheRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ClearCacheRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="clearCacheResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ClearCacheResponse
    {
        public ClearCacheStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="clearChargingProfileResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ClearChargingProfileResponse
    {
        public ClearChargingProfileStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="getCompositeScheduleRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetCompositeScheduleRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        public int duration;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ChargingRateUnitType? chargingRateUnit;
        public bool ShouldSerializechargingRateUnit() => chargingRateUnit.HasValue;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="getCompositeScheduleResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetCompositeScheduleResponse
    {
        public GetCompositeScheduleStatus status;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? connectorId;
        public bool ShouldSerializeconnectorId() => connectorId.HasValue;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public System.DateTime? scheduleStart;
        public bool ShouldSerializescheduleStart() => scheduleStart.HasValue;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ChargingSchedule chargingSchedule;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="getDiagnosticsResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetDiagnosticsResponse
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fileName;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="getLocalListVersionRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetLocalListVersionRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="getLocalListVersionResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetLocalListVersionResponse
    {
        public int listVersion;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="remoteStartTransactionResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteStartTransactionResponse
    {
        public RemoteStartStopStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="remoteStopTransactionRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteStopTransactionRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int transactionId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="remoteStopTransactionResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteStopTransactionResponse
    {
        public RemoteStartStopStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="reserveNowRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ReserveNowRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        public System.DateTime expiryDate;

        public string idTag;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parentIdTag;

        public int reservationId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="reserveNowResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ReserveNowResponse
    {
        public ReservationStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="resetRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ResetRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public ResetType type;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="resetResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ResetResponse
    {
        public ResetStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="sendLocalListRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class SendLocalListRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int listVersion;

        [XmlElement("localAuthorizationList")]
        public AuthorizationData[] localAuthorizationList;

        public UpdateType updateType;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="sendLocalListResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class SendLocalListResponse
    {
        public UpdateStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="setChargingProfileRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class SetChargingProfileRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;

        public ChargingProfile csChargingProfiles;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="setChargingProfileResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class SetChargingProfileResponse
    {
        public ChargingProfileStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="triggerMessageRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class TriggerMessageRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public MessageTrigger requestedMessage;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? connectorId;
        public bool ShouldSerializeconnectorId() => connectorId.HasValue;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="triggerMessageResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class TriggerMessageResponse
    {
        public TriggerMessageStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="unlockConnectorRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class UnlockConnectorRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public int connectorId;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="unlockConnectorResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class UnlockConnectorResponse
    {
        public UnlockStatus status;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="updateFirmwareRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class UpdateFirmwareRequest
    {
        [JsonIgnore]
        public string chargeBoxIdentity;

        public string location;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? retries;
        public bool ShouldSerializeretries() => retries.HasValue;

        public System.DateTime retrieveDate;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? retryInterval;
        public bool ShouldSerializeretryInterval() => retryInterval.HasValue;
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="updateFirmwareResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class UpdateFirmwareResponse
    {
    }
}
