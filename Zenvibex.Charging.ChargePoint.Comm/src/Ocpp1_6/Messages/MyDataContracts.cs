#pragma warning disable CS1591

namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System;
    using Newtonsoft.Json;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class KeyValue {
        
        private string keyField;
        
        private bool readonlyField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string key {
            get {
                return this.keyField;
            }
            set {
                this.keyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public bool @readonly {
            get {
                return this.readonlyField;
            }
            set {
                this.readonlyField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="changeAvailabilityRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChangeAvailabilityRequest {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        [Newtonsoft.Json.JsonPropertyAttribute(Required = Newtonsoft.Json.Required.Always)]
        public int connectorId;
        
        [Newtonsoft.Json.JsonPropertyAttribute(Required = Newtonsoft.Json.Required.Always)]
        public AvailabilityType type;
        
        public ChangeAvailabilityRequest() {
        }
        
        public ChangeAvailabilityRequest(string chargeBoxIdentity, int connectorId, AvailabilityType type) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.type = type;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="clearChargingProfileRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ClearChargingProfileRequest {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<int> id;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<int> connectorId;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Nullable<int> stackLevel;
        
        public ClearChargingProfileRequest() {
        }
        
        public ClearChargingProfileRequest(string chargeBoxIdentity, System.Nullable<int> id, System.Nullable<int> connectorId, System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose, System.Nullable<int> stackLevel) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.id = id;
            this.connectorId = connectorId;
            this.chargingProfilePurpose = chargingProfilePurpose;
            this.stackLevel = stackLevel;
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class AuthorizationData {
        
        private string idTagField;
        
        private IdTagInfo idTagInfoField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string idTag {
            get {
                return this.idTagField;
            }
            set {
                this.idTagField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public IdTagInfo idTagInfo {
            get {
                return this.idTagInfoField;
            }
            set {
                this.idTagInfoField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingSchedulePeriod {
        
        private int startPeriodField;
        
        private decimal limitField;

        private int numberPhasesField;
        
        private bool numberPhasesFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int startPeriod {
            get {
                return this.startPeriodField;
            }
            set {
                this.startPeriodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public decimal limit {
            get {
                return this.limitField;
            }
            set {
                this.limitField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        [JsonIgnoreAttribute]
        public int numberPhases {
            get {
                return this.numberPhasesField;
            }
            set {
                this.numberPhasesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool numberPhasesSpecified {
            get {
                return this.numberPhasesFieldSpecified;
            }
            set {
                this.numberPhasesFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("numberPhases")]
        public int? numberPhasesJson
        {
            get
            {
                return (numberPhasesFieldSpecified) ? numberPhasesField : (int?)null;
            }
            set
            {
                numberPhasesFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    numberPhasesField = value.Value;
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingSchedule {
        
        
        private int durationField;


        private bool durationFieldSpecified;
        
        private System.DateTime startScheduleField;
        
        private bool startScheduleFieldSpecified;
        
        private ChargingRateUnitType chargingRateUnitField;
        
        private ChargingSchedulePeriod[] chargingSchedulePeriodField;
        
        private decimal minChargingRateField;
        
        private bool minChargingRateFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        [JsonIgnoreAttribute]
        public int duration
        {
            get {
                return this.durationField;
            }
            set {
                this.durationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool durationSpecified {
            get {
                return this.durationFieldSpecified;
            }
            set {
                this.durationFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("duration")]
        public int? durationJson
        {
            get
            {
                return (durationFieldSpecified) ? durationField : (int?)null;
            }
            set
            {
                durationFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    durationField = value.Value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        [JsonIgnoreAttribute]
        public System.DateTime startSchedule {
            get {
                return this.startScheduleField;
            }
            set {
                this.startScheduleField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool startScheduleSpecified {
            get {
                return this.startScheduleFieldSpecified;
            }
            set {
                this.startScheduleFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("startSchedule")]
        public System.DateTime? startScheduleJson
        {
            get { return (startScheduleFieldSpecified) ? startScheduleField : (System.DateTime?)null; }
            set { 
                startScheduleFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    startScheduleField = value.Value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public ChargingRateUnitType chargingRateUnit {
            get {
                return this.chargingRateUnitField;
            }
            set {
                this.chargingRateUnitField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("chargingSchedulePeriod", Order=3)]
        public ChargingSchedulePeriod[] chargingSchedulePeriod {
            get {
                return this.chargingSchedulePeriodField;
            }
            set {
                this.chargingSchedulePeriodField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        [JsonIgnoreAttribute]
        public decimal minChargingRate {
            get {
                return this.minChargingRateField;
            }
            set {
                this.minChargingRateField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool minChargingRateSpecified {
            get {
                return this.minChargingRateFieldSpecified;
            }
            set {
                this.minChargingRateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("minChargingRate")]
        public decimal? minChargingRateJson
        {
            get { return (minChargingRateFieldSpecified) ? minChargingRateField : (decimal?)null; }
            set { 
                minChargingRateFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    minChargingRateField = value.Value;
                }
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingProfile {
        
        
        private int chargingProfileIdField;
        
        private int transactionIdField;
        
        private bool transactionIdFieldSpecified;
         
        private int stackLevelField;
        
        private ChargingProfilePurposeType chargingProfilePurposeField;
        
        private ChargingProfileKindType chargingProfileKindField;
        
        private RecurrencyKindType recurrencyKindField;

        private bool recurrencyKindFieldSpecified;
        
        private System.DateTime validFromField;

        private bool validFromFieldSpecified;
        
        private System.DateTime validToField;

        private bool validToFieldSpecified;
        
        private ChargingSchedule chargingScheduleField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int chargingProfileId {
            get {
                return this.chargingProfileIdField;
            }
            set {
                this.chargingProfileIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        [JsonIgnoreAttribute]
        public int transactionId {
            get {
                return this.transactionIdField;
            }
            set {
                this.transactionIdField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool transactionIdSpecified {
            get {
                return this.transactionIdFieldSpecified;
            }
            set {
                this.transactionIdFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("transactionId")]
        public int? transactionIdJson
        {
            get
            {
                return (transactionIdFieldSpecified) ? transactionIdField : (int?)null;
            }
            set
            {
                transactionIdFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    transactionIdField = value.Value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int stackLevel {
            get {
                return this.stackLevelField;
            }
            set {
                this.stackLevelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public ChargingProfilePurposeType chargingProfilePurpose {
            get {
                return this.chargingProfilePurposeField;
            }
            set {
                this.chargingProfilePurposeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public ChargingProfileKindType chargingProfileKind {
            get {
                return this.chargingProfileKindField;
            }
            set {
                this.chargingProfileKindField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        [JsonIgnoreAttribute]
        public RecurrencyKindType recurrencyKind {
            get {
                return this.recurrencyKindField;
            }
            set {
                this.recurrencyKindField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool recurrencyKindSpecified {
            get {
                return this.recurrencyKindFieldSpecified;
            }
            set {
                this.recurrencyKindFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("recurrencyKind")]
        public RecurrencyKindType? recurrencyKindJson
        {
            get
            {
                return (recurrencyKindFieldSpecified) ? recurrencyKindField : (RecurrencyKindType?)null;
            }
            set
            {
                recurrencyKindFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    recurrencyKindField = value.Value;
                }
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        [JsonIgnoreAttribute]
        public System.DateTime validFrom {
            get {
                return this.validFromField;
            }
            set {
                this.validFromField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool validFromSpecified {
            get {
                return this.validFromFieldSpecified;
            }
            set {
                this.validFromFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("validFrom")]
        public System.DateTime? validFromJson
        {
            get { return (validFromFieldSpecified) ? validFromField : (System.DateTime?)null; }
            set
            {
                validFromFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    validFromField = value.Value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        [JsonIgnoreAttribute]
        public System.DateTime validTo {
            get {
                return this.validToField;
            }
            set {
                this.validToField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [JsonIgnoreAttribute]
        public bool validToSpecified {
            get {
                return this.validToFieldSpecified;
            }
            set {
                this.validToFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [Newtonsoft.Json.JsonProperty("validTo")]
        public System.DateTime? validToJson
        {
            get { return (validToFieldSpecified) ? validToField : (System.DateTime?)null; }
            set
            {
                validToFieldSpecified = value.HasValue;
                if (value.HasValue)
                {
                    validToField = value.Value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public ChargingSchedule chargingSchedule {
            get {
                return this.chargingScheduleField;
            }
            set {
                this.chargingScheduleField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class DataTransferRequest2 {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        public string vendorId;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string messageId;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string data;
        
        public DataTransferRequest2() {
        }
        
        public DataTransferRequest2(string chargeBoxIdentity, string vendorId, string messageId, string data) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.vendorId = vendorId;
            this.messageId = messageId;
            this.data = data;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class DataTransferResponse2 {
        
        public DataTransferStatus status;
        
        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling=Newtonsoft.Json.NullValueHandling.Ignore)]
        public string data;
        
        public DataTransferResponse2() {
        }
        
        public DataTransferResponse2(DataTransferStatus status, string data) {
            this.status = status;
            this.data = data;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="getConfigurationRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetConfigurationRequest {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute("key")]
        public string[] key;
        
        public GetConfigurationRequest() {
        }
        
        public GetConfigurationRequest(string chargeBoxIdentity, string[] key) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.key = key;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="getConfigurationResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetConfigurationResponse {
        
        [System.Xml.Serialization.XmlElementAttribute("configurationKey")]
        public KeyValue[] configurationKey;
        
        [System.Xml.Serialization.XmlElementAttribute("unknownKey")]
        public string[] unknownKey;
        
        public GetConfigurationResponse() {
        }
        
        public GetConfigurationResponse(KeyValue[] configurationKey, string[] unknownKey) {
            this.configurationKey = configurationKey;
            this.unknownKey = unknownKey;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="getDiagnosticsRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class GetDiagnosticsRequest {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string location;
        
        public System.DateTime startTime;
        
        public System.DateTime stopTime;
        
        public int retries;
        
        public int retryInterval;
        
        public GetDiagnosticsRequest() {
        }
        
        public GetDiagnosticsRequest(string chargeBoxIdentity, string location, System.DateTime startTime, System.DateTime stopTime, int retries, int retryInterval) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.location = location;
            this.startTime = startTime;
            this.stopTime = stopTime;
            this.retries = retries;
            this.retryInterval = retryInterval;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="remoteStartTransactionRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteStartTransactionRequest {
        
        [JsonIgnoreAttribute]
        public string chargeBoxIdentity;
        
        public int connectorId;
        

        [Newtonsoft.Json.JsonPropertyAttribute(Required = Newtonsoft.Json.Required.Always)]
        public string idTag;
        

        [Newtonsoft.Json.JsonPropertyAttribute(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public ChargingProfile chargingProfile;

        public RemoteStartTransactionRequest() {
        }
        
        public RemoteStartTransactionRequest(string chargeBoxIdentity, int connectorId, string idTag, ChargingProfile chargingProfile) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.idTag = idTag;
            this.chargingProfile = chargingProfile;
        }
    }

}

#pragma warning restore CS1591
