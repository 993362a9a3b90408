namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System;
    using System.Xml.Serialization;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2015/10/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [Serializable()]
    public class MeterValue
    {
        
        private DateTime timestampField;

        private SampledValue[] sampledValueField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public DateTime timestamp {
            get {
                return timestampField;
            }
            set {
                timestampField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("sampledValue", Order=1)]
        public SampledValue[] sampledValue {
            get {
                return sampledValueField;
            }
            set {
                sampledValueField = value;
            }
        }
    }
}
