/*
 * Event severity rising from Info (1) to Error (3).
 */
namespace Zenvibex.Charging.Common.BE
{
    public enum EventPriority
    {
        Info = 1,
        Warning,
        Error
    }
}
