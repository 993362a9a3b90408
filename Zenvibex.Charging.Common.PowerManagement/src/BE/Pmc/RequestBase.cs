/*
 * Root of every request message; SenderIdentity optionally records who sent it.
 */
namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public abstract class RequestBase
    {
        public string? SenderIdentity;
    }
}
