/*
 * Contract for queuing a diagnostic event of a given type with a details text.
 */
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common
{
    public interface IGenericDiagnosticEventReporter
    {
        void EnqueueOtherEvent(EventTypeEnum eventTypeEnum, string details);
    }
}
