namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System;
    using System.Xml.Serialization;

    using Newtonsoft.Json;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2015/10/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [Serializable()]
    public class SampledValue
    {
        
        private string valueField;

        private ReadingContext contextField;

        private bool contextFieldSpecified;

        private ValueFormat formatField;

        private bool formatFieldSpecified;

        private Measurand measurandField;

        private bool measurandFieldSpecified;

        private Phase phaseField;

        private bool phaseFieldSpecified;

        private Location locationField;

        private bool locationFieldSpecified;

        private UnitOfMeasure unitField;

        private bool unitFieldSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string value {
            get {
                return valueField;
            }
            set {
                valueField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public ReadingContext context {
            get {
                return contextField;
            }
            set {
                contextField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool contextSpecified {
            get {
                return this.contextFieldSpecified;
            }
            set {
                this.contextFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("context")]
        public ReadingContext? contextJson
        {
            get => contextFieldSpecified ? (ReadingContext?)context : null;
            set
            {
                contextFieldSpecified = value.HasValue;
                if (value.HasValue) context = value.Value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public ValueFormat format {
            get {
                return formatField;
            }
            set {
                formatField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool formatSpecified {
            get {
                return this.formatFieldSpecified;
            }
            set {
                this.formatFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("format")]
        public ValueFormat? formatJson
        {
            get => formatFieldSpecified ? (ValueFormat?)format : null;
            set
            {
                formatFieldSpecified = value.HasValue;
                if (value.HasValue) format = value.Value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public Measurand measurand {
            get {
                return measurandField;
            }
            set {
                measurandField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool measurandSpecified {
            get {
                return this.measurandFieldSpecified;
            }
            set {
                this.measurandFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("measurand")]
        public Measurand? measurandJson
        {
            get => measurandFieldSpecified ? (Measurand?)measurand : null;
            set
            {
                measurandFieldSpecified = value.HasValue;
                if (value.HasValue) measurand = value.Value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public Phase phase {
            get {
                return phaseField;
            }
            set {
                phaseField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool phaseSpecified {
            get {
                return this.phaseFieldSpecified;
            }
            set {
                this.phaseFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("phase")]
        public Phase? phaseJson
        {
            get => phaseFieldSpecified ? (Phase?)phase : null;
            set
            {
                phaseFieldSpecified = value.HasValue;
                if (value.HasValue) phase = value.Value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public Location location {
            get {
                return locationField;
            }
            set {
                locationField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool locationSpecified {
            get {
                return this.locationFieldSpecified;
            }
            set {
                this.locationFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("location")]
        public Location? locationJson
        {
            get => locationFieldSpecified ? (Location?)location : null;
            set
            {
                locationFieldSpecified = value.HasValue;
                if (value.HasValue) location = value.Value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public UnitOfMeasure unit {
            get {
                return unitField;
            }
            set {
                unitField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool unitSpecified {
            get {
                return this.unitFieldSpecified;
            }
            set {
                this.unitFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("unit")]
        public UnitOfMeasure? unitJson
        {
            get => unitFieldSpecified ? (UnitOfMeasure?)unit : null;
            set
            {
                unitFieldSpecified = value.HasValue;
                if (value.HasValue) unit = value.Value;
            }
        }
    }
}
