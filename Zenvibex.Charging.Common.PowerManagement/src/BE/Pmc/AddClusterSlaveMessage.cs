/*
 * Asks to add a cluster slave by serial number and address; the response has no fields.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class AddClusterSlaveRequest : RequestBase
    {
        public string SerialNumber;
        public string Address;
    }

    public class AddClusterSlaveResponse : ResponseBase
    {
    }
}
