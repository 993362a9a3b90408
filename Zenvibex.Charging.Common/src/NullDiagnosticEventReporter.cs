/*
 * Discards every event passed to it, giving callers a reporter that does nothing.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common
{
    public class NullDiagnosticEventReporter : IGenericDiagnosticEventReporter
    {
        public void EnqueueOtherEvent(EventTypeEnum eventTypeEnum, string details)
        {
            // do nothing
        }
    }
}
