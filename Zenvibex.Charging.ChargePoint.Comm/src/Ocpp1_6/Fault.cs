/*
 * Plain data holders for a fault: a code with its enum value and a nested subcode, plus a reason
 * carrying free text, with no behaviour.
 */
namespace Zenvibex.Charging.ChargePoint.Comm.Ocpp1_6
{
    public class Fault
    {
        public FaultCode Code;
        public FaultReason Reason;
    }

    public class FaultCode
    {
        public FaultCodeEnum Value;
        public FaultSubcode Subcode;
    }

    public class FaultSubcode
    {
        public FaultSubcodeEnum Value;
    }

    public class FaultReason
    {
        public string Text;
    }

}
