namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6.Messages
{
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [XmlRoot(ElementName="startTransactionResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public class StartTransactionResponse
    {
        public int transactionId;

        public IdTagInfo idTagInfo;

        public StartTransactionResponse() { }

        public StartTransactionResponse(int transactionId, IdTagInfo idTagInfo)
        {
            this.transactionId = transactionId;
            this.idTagInfo = idTagInfo;
        }
    }
}
