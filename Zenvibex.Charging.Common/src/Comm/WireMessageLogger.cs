/*
 * Callback that receives the text of one wire message and whether it was incoming.
 */
namespace Zenvibex.Charging.Common.Comm
{
    public delegate void WireMessageLogger(string message, bool isIncoming);
}
