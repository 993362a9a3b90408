/*
 * Field-less root of every response type, which CallMasterSync constrains its result to.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public abstract class ResponseBase
    {
    }
}
