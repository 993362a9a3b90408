namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="bootNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class BootNotificationResponse
    {
        public RegistrationStatus status;

        public System.DateTime currentTime;

        public int interval;

        public BootNotificationResponse() { }

        public BootNotificationResponse(
            RegistrationStatus status, 
            System.DateTime currentTime, 
            int interval)
        {
            this.status = status;
            this.currentTime = currentTime;
            this.interval = interval;
        }
    }
}
