/*
 * Plain record of one event kind's category, priority, title and backend settings.
 */
namespace Zenvibex.Charging.Common.BE
{
	public class EventType
	{
		public EventTypeEnum Type;
		public EventCategory Category;
		public EventPriority Priority;
		public string Title;
		public bool SendToBackend;
		public string OcppErrorCode;
	}
}
