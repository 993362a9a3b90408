/*
 * A master shutdown notice; its request and response both carry no fields.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class MasterShuttingDownRequest : RequestBase
    {
    }

    public class MasterShuttingDownResponse : ResponseBase
    {
    }
}
