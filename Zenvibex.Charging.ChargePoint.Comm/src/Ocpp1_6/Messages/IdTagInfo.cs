namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System;
    using System.Xml.Serialization;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [Serializable()]
    public class IdTagInfo
    {
        
        private AuthorizationStatus statusField;

        private DateTime expiryDateField;

        private bool expiryDateFieldSpecified;

        private string parentIdTagField;

        [JsonConverter(typeof(StringEnumConverter))]
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public AuthorizationStatus status
        {
            get { return statusField; }
            set { statusField = value; }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public DateTime expiryDate {
            get {
                return expiryDateField;
            }
            set {
                expiryDateField = value;
            }
        }
        
        [JsonIgnore]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expiryDateSpecified {
            get {
                return this.expiryDateFieldSpecified;
            }
            set {
                this.expiryDateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [JsonProperty("expiryDate")]
        public DateTime? expiryDateJson
        {
            get => expiryDateFieldSpecified ? (DateTime?)expiryDate : null;
            set
            {
                expiryDateFieldSpecified = value.HasValue;
                if (value.HasValue) expiryDate = value.Value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string parentIdTag {
            get {
                return parentIdTagField;
            }
            set {
                parentIdTagField = value;
            }
        }
    }
}
