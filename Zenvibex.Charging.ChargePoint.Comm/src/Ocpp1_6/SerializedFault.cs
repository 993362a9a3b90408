namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    using System;
    using System.Xml.Serialization;

    using Zenvibex.Charging.Common.Logging;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="Fault", Namespace="http://www.w3.org/2003/05/soap-envelope")]
    public class SerializedFault
    {
        public SerializedFaultCode Code;

        public FaultReason Reason;

        public Fault ToFault()
        {
            var o = new Fault {Code = new FaultCode {Subcode = new FaultSubcode()}, Reason = new FaultReason {Text = Reason.Text}};
            try
            {
                if (Code.Value != null) o.Code.Value = (FaultCodeEnum) Enum.Parse(typeof(FaultCodeEnum), StripNamespace(Code.Value));
                if (Code.Subcode?.Value != null) o.Code.Subcode.Value = (FaultSubcodeEnum) Enum.Parse(typeof(FaultSubcodeEnum), StripNamespace(Code.Subcode.Value));
            }
            catch (Exception exc)
            {
                _log.Error(exc, "Failed to parse OCPP fault");
            }
            return o;
        }

        private static string StripNamespace(string s)
        {
            var i = s.IndexOf(':');
            if (i >= 0)
                return s.Substring(i + 1);
            return s;
        }

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
    }
}
